/*
 * Marks a view class with the presenter type its binder constructs when the view is created.
 */
using System;

namespace NordaDex.Forms.Mvp
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PresenterBindingAttribute : Attribute
    {
        public PresenterBindingAttribute(Type presenterType)
        {
            PresenterType = presenterType;
        }

        public Type PresenterType { get; }
    }
}
