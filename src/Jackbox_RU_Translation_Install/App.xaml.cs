using System.Windows;

namespace Jackbox_RU_Translation_Install
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
