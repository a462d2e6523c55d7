using System.Windows;

namespace Obsidian
{
    public partial class App : Application
    {
    }
}
