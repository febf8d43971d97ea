/*
 * A named property is passed to MvvmLight's base as usual; a null name is raised directly as
 * PropertyChanged with a null name, which listeners take to mean all properties changed.
 */
using System.ComponentModel;

namespace GPSTracking
{
    public abstract class ViewModelBaseEx : GalaSoft.MvvmLight.ViewModelBase
    {
        public ViewModelBaseEx() { }

        public override void RaisePropertyChanged(string propertyName = null)
        {
            if (propertyName != null)
            {
                base.RaisePropertyChanged(propertyName);
                return;
            }
            var eventHandler = this.PropertyChangedHandler;

            if (eventHandler != null)
            {
                eventHandler.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }
    }
}
