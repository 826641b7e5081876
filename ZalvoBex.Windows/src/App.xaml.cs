using System.Windows;

namespace ZalvoBex.Windows;

public partial class App : Application
{
}
