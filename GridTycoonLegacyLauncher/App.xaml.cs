using System.Windows;
namespace GridTycoonLegacyLauncher { public partial class App : Application {} }
