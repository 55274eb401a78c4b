/*
 * The application's entry point: App.xaml starts MainWindow, which reads its own preferences and
 * state, so nothing is handed on from here.
 */
using System.Windows;

namespace NeuroDesktop;

public partial class App : Application
{
}
