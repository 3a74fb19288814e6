/*
 * Dialog that shows script text in tbScript; callers fill that box, and the Cancel button or Esc
 * closes it.
 */
using System.Windows.Forms;

namespace Brarora
{
    public partial class frmViewScript : Form
    {
        public frmViewScript()
        {
            InitializeComponent();
        }
    }
}
