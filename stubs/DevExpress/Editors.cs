/*
 * Stand-in for the DevExpress WPF editors (DevExpress.Xpf.Editors, .Settings), DevExpress.Utils and the
 * validation error types: the editors and settings the screens name, holding their values.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }
}

namespace DevExpress.XtraEditors.DXErrorProvider
{
    public enum ErrorType { None, Default, Information, Warning, Critical, User1, User2, User3, User4, User5, User6, User7, User8, User9 }
}

namespace DevExpress.Xpf.Editors
{
    using DevExpress.XtraEditors.DXErrorProvider;

    public enum MaskType { None, DateTime, DateTimeAdvancingCaret, Numeric, RegEx, Regular, Simple, TimeSpan, TimeSpanAdvancingCaret }

    public class BaseEdit : Control
    {
        public static readonly DependencyProperty EditValueProperty =
            DependencyProperty.Register("EditValue", typeof(object), typeof(BaseEdit), new PropertyMetadata(null));

        public object EditValue { get { return GetValue(EditValueProperty); } set { SetValue(EditValueProperty, value); } }
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// Does nothing in this stub, whereas the DevExpress editors select their text.
        /// </summary>
        public virtual void SelectAll() { }
        /// <summary>
        /// DisplayText is just EditValue.ToString(), or empty for null, and ignores any display
        /// format or mask, whereas a DevExpress editor shows formatted display text.
        /// </summary>
        public string DisplayText { get { return EditValue == null ? string.Empty : EditValue.ToString(); } }
    }

    public class TextEditBase : BaseEdit
    {
        public string Text { get { return DisplayText; } set { EditValue = value; } }
    }

    public class TextEdit : TextEditBase { }

    public class ComboBoxEdit : TextEditBase
    {
        private readonly ObservableCollection<object> items = new ObservableCollection<object>();
        public ObservableCollection<object> Items { get { return items; } }
        public object ItemsSource { get; set; }
        public object SelectedItem { get { return EditValue; } set { EditValue = value; } }
        /// <summary>
        /// The index is looked up only in Items and ItemsSource is never consulted, unlike
        /// DevExpress, where SelectedIndex also works for an editor filled through ItemsSource.
        /// </summary>
        public int SelectedIndex { get { return items.IndexOf(EditValue); } set { EditValue = value >= 0 && value < items.Count ? items[value] : null; } }
        public bool IsPopupOpen { get; private set; }
        public event ClosePopupEventHandler PopupClosed;
        public void ShowPopup() { IsPopupOpen = true; }

        public void ClosePopup()
        {
            if (!IsPopupOpen) return;
            IsPopupOpen = false;
            if (PopupClosed != null) PopupClosed(this, new ClosePopupEventArgs(PopupCloseMode.Normal, EditValue));
        }
    }

    public enum PopupCloseMode { Normal, Cancel }

    public class ClosePopupEventArgs : RoutedEventArgs
    {
        public ClosePopupEventArgs(PopupCloseMode closeMode, object editValue) { CloseMode = closeMode; EditValue = editValue; }
        public PopupCloseMode CloseMode { get; private set; }
        public object EditValue { get; set; }
    }
    public delegate void ClosePopupEventHandler(object sender, ClosePopupEventArgs e);

    [ContentProperty("Content")]
    public class ComboBoxEditItem : ContentControl
    {
        public bool IsSelected { get; set; }
    }

    public class ValidationEventArgs : RoutedEventArgs
    {
        public ValidationEventArgs(object value) { Value = value; IsValid = true; }
        public object Value { get; set; }
        public bool IsValid { get; set; }
        public object ErrorContent { get; set; }
        public ErrorType ErrorType { get; set; }

        public void SetError(object errorContent, ErrorType errorType)
        {
            ErrorContent = errorContent;
            ErrorType = errorType;
            IsValid = errorType == ErrorType.None;
        }

        public void SetError(object errorContent) { SetError(errorContent, ErrorType.Default); }
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    using DevExpress.Xpf.Editors;

    public enum EditSettingsHorizontalAlignment { Default, Left, Right, Center, Stretch }

    public class BaseEditSettings : DependencyObject
    {
        public EditSettingsHorizontalAlignment HorizontalContentAlignment { get; set; }
        public string DisplayFormat { get; set; }
    }

    public class TextEditSettings : BaseEditSettings
    {
        public string Mask { get; set; }
        public MaskType MaskType { get; set; }
        public bool MaskUseAsDisplayFormat { get; set; }
        public System.Globalization.CultureInfo MaskCulture { get; set; }
        public int MaxLength { get; set; }
    }

    [ContentProperty("Items")]
    public class ComboBoxEditSettings : TextEditSettings
    {
        private readonly ObservableCollection<object> items = new ObservableCollection<object>();
        public ObservableCollection<object> Items { get { return items; } }
        public object ItemsSource { get; set; }
        public bool IsTextEditable { get; set; } = true;
        public string DisplayMember { get; set; }
        public string ValueMember { get; set; }
    }
}
