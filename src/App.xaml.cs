using System.Windows;

namespace Chat_GPT_Browser
{
    public partial class App : Application
    {
    }
}
