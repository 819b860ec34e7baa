// Stand-in for the two types of the package Microsoft.Xaml.Behaviors.Wpf that the library names.
// The package is not available to this build. The library only constructs DefaultTriggerAttribute,
// so that the assembly is loaded before XAML needs it, and names TriggerBase as a type.
using System;

namespace Microsoft.Xaml.Behaviors
{
    public sealed class DefaultTriggerAttribute : Attribute
    {
        public DefaultTriggerAttribute(Type targetType, Type triggerType, object parameter)
        {
        }
    }

    public abstract class TriggerBase
    {
    }
}
