using System.Windows.Controls;

namespace KitFlow
{
    public partial class KitFlowDocker : UserControl
    {
    }
}
