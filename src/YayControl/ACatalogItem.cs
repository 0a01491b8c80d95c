/*
 * Base for catalog items. It holds a title, description, id and image source, and exposes two
 * image-request events that the owner raises through EnsureImage and EnsureImageFast. CopyHandlers
 * moves both event subscriptions from another item, so a replacement item keeps the same image
 * loaders. A list of linked transforms is kept so KickLinkedTransforms can make each one recompute
 * from its current input. Dispose only sets IsDisposed and is virtual so subclasses can extend it.
 */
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
        /// <summary>
        /// TitleExtent works out to 0.02 + 0.2 * 2 = 0.42, the vertical room reserved for a title
        /// of the maximum two rows.
        /// </summary>
        internal const double TitleExtent = TitleOffset + TitleScale * TitleMaxRows;

        public string Title { get; set; }
        public string Description { get; set; }
        public int Id { get; protected set; }

        public ImageSource ImageSource { get; internal set; }

        public event EventHandler OnEnsureImage;

        internal void EnsureImage()
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between the check and the call cannot lead to invoking null.
            var eventHandler = OnEnsureImage;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        public event EventHandler OnEnsureImageFast;

        // used by carousel controller
        internal void EnsureImageFast()
        {
            var eventHandler = OnEnsureImageFast;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        internal void CopyHandlers(ACatalogItem other)
        {
            // Assignment replaces rather than adds, so any handlers already attached to this item
            // are dropped in favor of the other item's.
            OnEnsureImage = other.OnEnsureImage;
            OnEnsureImageFast = other.OnEnsureImageFast;
        }

        internal List<ILinkedTransform> LinkedTransforms { get; set; }

        internal void KickLinkedTransforms()
        {
            // LinkedTransforms must have been set before this is called, since foreach over a null
            // list throws.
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
