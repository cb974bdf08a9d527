// The WPF namespaces the windows' code-behind uses without a using of its own.
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Input;
global using System.Windows.Media;
