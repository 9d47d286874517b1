/*
 * Shows one update item as a tile: a serial-number label under an image chosen by the item's
 * variant. Setting Item refreshes both child controls together, whether it is set at construction
 * or later. Mouse and click events from the picture and label are raised again as the tile's own
 * events, so handlers on the tile fire wherever inside it the user acts.
 */
using System;
using System.Windows.Forms;
using Vocom2SysTrayInterface.Data;
using Vocom2SysTray.ViewModel.Data;

namespace Vocom2SysTray.Controls
{
    public partial class VocomUpdateItemControl : UserControl
    {
        private VocomUpdateItem item;
        public VocomUpdateItemControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Chains to the parameterless constructor first, so the child controls exist before the
        /// Item setter writes to them.
        /// </summary>
        public VocomUpdateItemControl(VocomUpdateItem item):this()
        {
            Item = item;
        }

        public VocomUpdateItem Item
        {
            get
            {
                return item;
            }
            set
            {
                item = value;
                // A null item clears both text and image, so a reused tile shows nothing stale.
                if (value == null)
                {
                    this.SerialNumberLabel.Text = null;
                    this.VocomVariantIcon.Image = null;
                }
                else
                {
                    this.SerialNumberLabel.Text = value.SerialNumber;
                    switch (value.Variant)
                    {
                        case Variants.V1:
                            this.VocomVariantIcon.Image = Properties.Vocom2SysTrayResources.VocomV1_Update;
                            break;
                        case Variants.V2:
                            this.VocomVariantIcon.Image = Properties.Vocom2SysTrayResources.VocomV2_Update;
                            break;
                        case Variants.V3:
                            this.VocomVariantIcon.Image = Properties.Vocom2SysTrayResources.VocomV3_Update;
                            break;
                        // A variant outside V1 to V3 clears the image rather than keeping the
                        // previous one.
                        default:
                            this.VocomVariantIcon.Image = null;
                            break;
                    }
                }
            }
        }

        private void VocomVariantIcon_MouseDown(object sender, MouseEventArgs e)
        {
            this.OnMouseDown(e);
        }

        private void VocomVariantIcon_MouseMove(object sender, MouseEventArgs e)
        {
            this.OnMouseMove(e);
        }

        private void VocomVariantIcon_MouseUp(object sender, MouseEventArgs e)
        {
            this.OnMouseUp(e);
        }

        private void VocomVariantIcon_Click(object sender, EventArgs e)
        {
            this.OnClick(e);
        }

        private void SerialNumberLabel_MouseDown(object sender, MouseEventArgs e)
        {
            // The event args pass on unchanged, so X and Y stay relative to the label, which sits
            // at (-4, 63) in the tile.
            this.OnMouseDown(e);
        }

        private void SerialNumberLabel_MouseMove(object sender, MouseEventArgs e)
        {
            this.OnMouseMove(e);
        }

        private void SerialNumberLabel_MouseUp(object sender, MouseEventArgs e)
        {
            this.OnMouseUp(e);
        }

        private void SerialNumberLabel_Click(object sender, EventArgs e)
        {
            this.OnClick(e);
        }


    }
}
