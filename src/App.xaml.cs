using System.Windows;

namespace MELDAREL;

public partial class App : Application
{
}
