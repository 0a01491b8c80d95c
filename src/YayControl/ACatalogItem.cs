using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;

namespace Talrotro.YayControl
{
    public abstract class ACatalogItem : IDisposable
    {
        internal static Thickness HighlightMargin = new Thickness(0.3, 0.1, 0.3, 0.52); 
        internal static Thickness HighlightWidth = new Thickness(0.0055, 0.0055, 0.0055, 0.0055);

        internal const double TitleRowFontHeight = 15.96;
        internal const double TitleScale = 0.2;
        internal const int TitleMaxWidth = 100;
        internal const int TitleMaxRows = 2;
        internal const double TitleOffset = 0.02;
        internal const double TitleExtent = 0.42000000000000004;

        public string Title { get; set; }
        public string Description { get; set; }
        public int Id { get; protected set; }

        public ImageSource ImageSource { get; internal set; }

        private EventHandler _onEnsureImage;
        public event EventHandler OnEnsureImage {
            add
            {
                EventHandler eventHandler = _onEnsureImage;
                EventHandler localEventHandler;
                do
                {
                    localEventHandler = eventHandler;
                    EventHandler eventHandlers = (EventHandler)Delegate.Combine(localEventHandler, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _onEnsureImage, eventHandlers, localEventHandler);
                } while (eventHandler != localEventHandler);
            }
            remove
            {
                EventHandler eventHandler = _onEnsureImage;
                EventHandler localEventHandler;
                do
                {
                    localEventHandler = eventHandler;
                    EventHandler eventHandlers = (EventHandler)Delegate.Remove(localEventHandler, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _onEnsureImage, eventHandlers, localEventHandler);
                } while (eventHandler != localEventHandler);
            } 
        }

        internal void EnsureImage()
        {
            var eventHandler = _onEnsureImage;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        private EventHandler _onEnsureImageFast;
        public event EventHandler OnEnsureImageFast
        {
            add
            {
                EventHandler eventHandler = _onEnsureImageFast;
                EventHandler localEventHandler;
                do
                {
                    localEventHandler = eventHandler;
                    EventHandler eventHandlers = (EventHandler)Delegate.Combine(localEventHandler, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _onEnsureImageFast, eventHandlers, localEventHandler);
                } while (eventHandler != localEventHandler);
            }
            remove
            {
                EventHandler eventHandler = _onEnsureImageFast;
                EventHandler localEventHandler;
                do
                {
                    localEventHandler = eventHandler;
                    EventHandler eventHandlers = (EventHandler)Delegate.Remove(localEventHandler, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref _onEnsureImageFast, eventHandlers, localEventHandler);
                } while (eventHandler != localEventHandler);
            }
        }
        // used by carousel controller
        internal void EnsureImageFast()
        {
            var eventHandler = _onEnsureImageFast;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        internal void CopyHandlers(ACatalogItem other)
        {
            _onEnsureImage = other._onEnsureImage;
            _onEnsureImageFast = other._onEnsureImageFast;
        }

        internal List<ILinkedTransform> LinkedTransforms { get; set; }

        internal void KickLinkedTransforms()
        {
            foreach (ILinkedTransform lt in LinkedTransforms)
            {
                lt.Kick();
            }
        }

        #region IDisposable Members

        public virtual void Dispose() {
            IsDisposed = true;
        }

        #endregion

        public bool IsDisposed { get; set; }
    }
}
