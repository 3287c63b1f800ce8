/*
 * An empty embeddable control that adds nothing to its UserControl base.
 */
using System.Windows.Forms;

namespace XmlDbAdapter
{
    public class DbAdapter : UserControl
    {
        public DbAdapter()
        {
        }
    }
}
