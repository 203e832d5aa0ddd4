/*
 * Tracks five readiness flags and derives IsReady, which is true only when all five are set. The
 * PropertyChanged weaver makes the flag setters raise PropertyChanged, and the class subscribes to
 * its own event, so every flag change recomputes IsReady.
 */
using PropertyChanged;
using System.ComponentModel;

namespace BriveNia
{
    internal class IsReadyContext : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool isReadyGetState { get; set; }
        public bool isReadyGetPos1 { get; set; }
        public bool isReadyGetPos2 { get; set; }
        public bool isReadyGetIn { get; set; }
        public bool isReadyGetOut { get; set; }
        public bool IsReady { get; private set; }

        /// <summary>
        /// Works like ANDing the five flags. For example, if every flag is true except
        /// isReadyGetIn, IsReady becomes false.
        /// </summary>
        private void updateIsReady()
        {
            if (!isReadyGetState)
                IsReady = false;
            else if (!isReadyGetPos1)
                IsReady = false;
            else if (!isReadyGetPos2)
                IsReady = false;
            else if (!isReadyGetIn)
                IsReady = false;
            else if (!isReadyGetOut)
                IsReady = false;
            else
                IsReady = true;
        }

        public IsReadyContext()
        {
            this.PropertyChanged += IsReadyContext_PropertyChanged;
        }

        private void IsReadyContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Skipping IsReady's own notification stops updateIsReady from running again because
            // of the write it just made.
            if (e.PropertyName != nameof(IsReady))
            {
                updateIsReady();
            }
        }

        /// <summary>
        /// Clearing the flags sets IsReady back to false through the change handler.
        /// </summary>
        public void Reset()
        {
            isReadyGetState = false;
            isReadyGetPos1 = false;
            isReadyGetPos2 = false;
            isReadyGetIn = false;
            isReadyGetOut = false;
        }
    }
}
