/*
 * Shared base for view models; it adds nothing to the change-notification base.
 */
namespace PstSplit.Core
{
    public class ViewModelBase: ObservableObject
    {
    }
}
