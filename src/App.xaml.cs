using System.Windows;

namespace SelsaRix;

public partial class App : Application
{
}
