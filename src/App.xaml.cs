using System.Windows;

namespace Tordedex;

public partial class App : Application
{
}
