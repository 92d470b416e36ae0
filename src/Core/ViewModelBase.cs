/*
 * An empty base for view models that adds nothing to ObservableObject.
 */
using System.Runtime.CompilerServices;

namespace PSTCompress.Core
{
    public class ViewModelBase : ObservableObject
    {
    }
}
