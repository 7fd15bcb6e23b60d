using System.Windows;

namespace TorbeDor;

public partial class App : Application
{
}
