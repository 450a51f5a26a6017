namespace NordaDex.Forms.Mvp
{
    /// <summary>
    /// Marks a view; PresenterBinder hands the view itself to presenter parameters of a type that
    /// derives from this interface.
    /// </summary>
    public interface IView
    {
    }
}
