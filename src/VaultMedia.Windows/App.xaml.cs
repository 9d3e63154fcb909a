using System.Windows;

namespace VaultMedia.Windows
{
    public partial class App : Application
    {
    }
}
