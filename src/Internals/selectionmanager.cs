/*
 * Holds one current value of type T and raises StageChanged each time a different value is
 * assigned to Stage; PipelineManager fixes T to GeometryPipelineStage.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;

using System.Windows.Media.Media3D;


namespace Framealyzer.Internals
{
    public class SelectionManager<T>
    {
        #region Events
        /// <summary>
        /// Raised when the user changes the object being looked at
        /// </summary>
        public event EventHandler<SelectionChangedEventArgs<T>> StageChanged;
        #endregion

        #region object fields

        private T m_stage;            // holds the stage

        #endregion object fields

        #region properties

        public T Stage
        {
            get { return this.m_stage; }
            set 
            {
                // Object.Equals treats two nulls as equal and otherwise defers to the value's own
                // Equals, so reassigning an equal value raises no event.
                if (Object.Equals(value, this.m_stage))
                {
                    return;
                }

                // The field is stored before the event fires, so handlers that read Stage already
                // see the new value.
                this.m_stage = value;
                this.InvokeStageChanged(new SelectionChangedEventArgs<T>(value));
            }
        }
        #endregion properties

        private void InvokeStageChanged(SelectionChangedEventArgs<T> e)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // handler list, even if the last handler unsubscribes in between.
            EventHandler<SelectionChangedEventArgs<T>> handler = StageChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        
    }

    public class SelectionChangedEventArgs<T> : EventArgs
    {
        public T NewSelection { get; private set; }

        public SelectionChangedEventArgs(T newStage)
        {
            NewSelection = newStage;
        }
    }

    public class PipelineManager : SelectionManager<GeometryPipelineStage>
    {
    }
}
