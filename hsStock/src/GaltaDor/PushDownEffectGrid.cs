/*
 * Gives a Grid a pressed look. Pressing the left button shifts it right and down by up to 3 units,
 * by moving margin from Right and Bottom over to Left and Top. Releasing the button, leaving the
 * grid or starting a manipulation shifts it back by the amounts stored in the two instance fields.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows;

namespace GaltaDor
{
    public class PushDownEffectGrid : Grid
    {
        private const double PushRightMovement = 3;
        private const double PushDownMovement = 3;
        /// <summary>
        /// These hold the amounts the last PushDown actually took. Popup gives back exactly these,
        /// so the margin returns to its old value even when less than 3 was available.
        /// </summary>
        private double pushRightMovement;
        private double pushDownMovement;

        public PushDownEffectGrid()
        {
            this.MouseLeftButtonDown += PushDownEffectGrid_MouseLeftButtonDown;
            this.MouseLeftButtonUp += PushDownEffectGrid_MouseLeftButtonUp;
            this.MouseLeave += PushDownEffectGrid_MouseLeave;
            this.ManipulationDelta += this.PushDownEffectGrid_ManipulationDelta;
        }

        private void PushDown()
        {
            //此段逻辑用来防止在Zoom的情况下Thickness.Right、Left、Top、Bottom为负
            //如果负的话，在下面的代码中会把Right、Left、Top、Bottom从负又减回去
            this.pushRightMovement = this.Margin.Right > PushRightMovement ? PushRightMovement : this.Margin.Right;
            // Example: Margin (0,0,1,10) gives pushRight 1 and pushDown 3, so the new margin is
            // (1,3,0,7).
            this.pushDownMovement = this.Margin.Bottom > PushDownMovement ? PushDownMovement : this.Margin.Bottom;
            this.Margin = new Thickness(this.Margin.Left + this.pushRightMovement, this.Margin.Top + this.pushDownMovement,
                this.Margin.Right - this.pushRightMovement, this.Margin.Bottom - this.pushDownMovement);
        }

        private void Popup()
        {
            // Both amounts at zero means no push is pending, so a second release, leave or
            // manipulation event leaves the margin alone.
            if (pushDownMovement != 0 || pushRightMovement != 0)
            {
                this.Margin = new Thickness(this.Margin.Left - this.pushRightMovement, this.Margin.Top - this.pushDownMovement,
                    this.Margin.Right + this.pushRightMovement, this.Margin.Bottom + this.pushDownMovement);
                this.pushRightMovement = 0;
                this.pushDownMovement = 0;
            }
        }

        private void PushDownEffectGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.PushDown();
        }

        private void PushDownEffectGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Popup();
        }

        private void PushDownEffectGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Popup();
        }

        private void PushDownEffectGrid_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            this.Popup();
        }
    }
}
