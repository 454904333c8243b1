using System.Windows;

namespace QuateNo.Pw;

public partial class App : Application
{
}
