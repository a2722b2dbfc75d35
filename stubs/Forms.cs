/*
 * Replacement for the vision library's image view control (FVIL.Forms): a Windows Forms control
 * that holds the overlays drawn over its image.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using FVIL.GDI;

namespace FVIL.Forms
{
    public class CFviDisplay
    {
        public List<CFviOverlay> Overlays { get; private set; } = new List<CFviOverlay>();
    }

    public class CFviImageView : UserControl
    {
        public CFviDisplay Display { get; private set; } = new CFviDisplay();
    }
}
