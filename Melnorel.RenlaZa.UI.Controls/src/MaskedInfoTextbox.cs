/*
 * Extends the masked text box with a TextBoxInfo string and a read-only HasText flag, reusing the
 * default style keyed by InfoTextBox. The static constructor registers these properties and hooks
 * TextPropertyChanged into Text, keeping the base ForceText coercion. HasText is then recomputed
 * on every text change and ignores text that equals the blank mask.
 */
using System;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    public class MaskedInfoTextbox : MaskedTextBox
    {
        static MaskedInfoTextbox()
        {
            TextBoxInfoProperty = DependencyProperty.Register("TextBoxInfo", typeof(String), typeof(MaskedInfoTextbox), new PropertyMetadata(string.Empty));
            // Registered read-only, so only this class, which holds the key, can set HasText;
            // outside code sees it through HasTextProperty.
            HasTextPropertyKey = DependencyProperty.RegisterReadOnly("HasText", typeof(Boolean), typeof(MaskedInfoTextbox), new FrameworkPropertyMetadata(false));
            HasTextProperty = MaskedInfoTextbox.HasTextPropertyKey.DependencyProperty;

            DefaultStyleKeyProperty.OverrideMetadata(typeof(MaskedInfoTextbox), new FrameworkPropertyMetadata(typeof(InfoTextBox)));
            FrameworkPropertyMetadata metaData = new FrameworkPropertyMetadata(new PropertyChangedCallback(TextPropertyChanged));
            metaData.CoerceValueCallback = new CoerceValueCallback(MaskedTextBox.ForceText);
            TextProperty.OverrideMetadata(typeof(MaskedInfoTextbox), metaData);
        }

        #region Dependency Properties
        public static readonly DependencyProperty TextBoxInfoProperty = null;
        #endregion

        #region Properties
        public String TextBoxInfo
        {
            get
            {
                return (String)GetValue(TextBoxInfoProperty);
            }
            set
            {
                SetValue(TextBoxInfoProperty, value);
            }
        }

        public String OriginalMaskProvider { get; set; }
        public Boolean HasText
        {
            get
            {
                return (Boolean)GetValue(HasTextProperty);
            }
        }

        #endregion

        #region READ ONLY properties
        private static readonly DependencyPropertyKey HasTextPropertyKey = null;
        public static readonly DependencyProperty HasTextProperty;
        #endregion

        private static void TextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            MaskedInfoTextbox infoTextbox = (MaskedInfoTextbox)sender;

            // Text that matches the remembered blank mask after trimming counts as empty.
            if (infoTextbox.OriginalMaskProvider != null && infoTextbox.OriginalMaskProvider.Trim() == infoTextbox.Text.Trim())
            {
                infoTextbox.SetValue(HasTextPropertyKey, false);
                return;
            }

            Boolean hasText = infoTextbox.Text != null && infoTextbox.Text.Length > 0;
            // The first change while HasText is false captures the string form of the mask
            // provider as the blank reference, before any text is compared to it.
            if (!infoTextbox.HasText && infoTextbox.OriginalMaskProvider == null && infoTextbox.MaskProvider != null)
                infoTextbox.OriginalMaskProvider = infoTextbox.MaskProvider.ToString();

            // Non-empty text equal to the blank mask leaves HasText unchanged.
            if (hasText && infoTextbox.MaskProvider != null && infoTextbox.OriginalMaskProvider == infoTextbox.TextValue)
                return;

            // Writes only when the value differs.
            if (hasText != infoTextbox.HasText)
            {
                infoTextbox.SetValue(HasTextPropertyKey, hasText);
            }
        }
    }
}
