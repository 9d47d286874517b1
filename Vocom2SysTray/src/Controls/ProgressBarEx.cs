/*
 * A ProgressBar subclass that adds no behavior; its constructor is empty.
 */
using System.Windows.Forms;

namespace Vocom2SysTray.Controls
{
   public class ProgressBarEx : ProgressBar
   {
      public ProgressBarEx()
      {
      }
   }

}
