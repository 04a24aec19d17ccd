/*
 * Empty abstract base that gives view models property-change notification through
 * ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pdv.App.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
