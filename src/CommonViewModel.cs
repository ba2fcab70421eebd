using Briritor.Dalie64.DcaApp;
using System;

namespace Dalie64.DcaApp
{    
    public class CommonViewModel : ViewModelBase
    {
        #region Overrides

        public String DisplayName { get; internal set; }  

        /// <summary>
        /// Put additional Views Initialisation here, making sure to set mIsLoaded = true;
        /// </summary>
        public virtual void OnLoaded()
        {
            // Repeated loads leave the flag set once; overrides should call this base method so
            // the flag stays in step.
            if (!mIsLoaded)
            {
                mIsLoaded = true;
            }
        }

        /// <summary>
        /// do all your last minute clean ups here;
        /// </summary>
        public virtual void OnUnloaded()
        {
            // Unloading when not loaded changes nothing.
            if (mIsLoaded)
            {
                mIsLoaded = false;
            }
        }
    
        #endregion

        #region Properties

        private bool mIsLoaded;

        #endregion Properties       
    }
}
