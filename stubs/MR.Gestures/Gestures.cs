// Stand-in for the MR.Gestures library, which no package registry here serves: only the controls
// and the long press that src/PrinodorDevice.cs uses. The phone stand-in raises the long press.
using System;

namespace MR.Gestures
{
    public class LongPressEventArgs : EventArgs
    {
    }

    public class Grid : Xamarin.Forms.Grid
    {
        public event EventHandler<LongPressEventArgs> LongPressing;

        /// <summary>
        /// Called when the user holds this grid, as the library's platform part would do.
        /// </summary>
        public void RaiseLongPressing()
        {
            LongPressing?.Invoke(this, new LongPressEventArgs());
        }
    }

    public class Label : Xamarin.Forms.Label
    {
    }

    public class Switch : Xamarin.Forms.Switch
    {
    }
}
