using Avalonia.Controls;
using Avalonia.Interactivity;
using AutoRipper.Dependencies;

namespace AutoRipper.Views;

public partial class SettingsWindow : Window
{
    // Per‐dependency row binding: which UI elements belong to which descriptor.
    private sealed class DepRowBinding
    {
        /// <summary>
        /// Set only through the object initializer; "required" makes the compiler reject a row that
        /// omits any of the three members.
        /// </summary>
        public required DependencyDescriptor Descriptor { get; init; }
        /// <summary>
        /// Holds the control's name as a string, so it must match the x:Name in the XAML exactly.
        /// </summary>
        public required string ButtonName { get; init; }
        public required string PathTextBoxName { get; init; }
    }
}
