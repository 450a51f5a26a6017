/*
 * Factory delegate that returns the container handed out by ServiceLocator.Current.
 */
namespace NordaDex.Core.Ioc
{
    public delegate IContainer ContainerProvider();
}
