namespace TorvoTec.App;

public partial class App : System.Windows.Application
{
}
