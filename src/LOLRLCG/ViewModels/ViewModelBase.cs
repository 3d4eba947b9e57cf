using CommunityToolkit.Mvvm.ComponentModel;

namespace LOLRLCG.ViewModels;

/// <summary>
/// Provides a base class for view models, extending the functionality of the
/// <see cref="ObservableObject"/> class.
/// </summary>
/// <remarks>This class serves as a foundation for creating view models in applications that require data
/// binding and property change notifications. Derived classes can override or extend the functionality provided by
/// <see cref="ObservableObject"/> to implement specific view model behavior. The use of <see cref="ViewModelBase"/> is
/// typically part of the Model-View-ViewModel (MVVM) architectural pattern.</remarks>
public class ViewModelBase : ObservableObject
{

}
