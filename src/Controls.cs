using Xamarin.Forms;

namespace GPSTracking
{
    /// <summary>
    /// Entry drawn by the platform with a rounded border, or none when HasBorder is false.
    /// </summary>
    public class CMTextbox : Entry
    {
        public static readonly BindableProperty HasBorderProperty = BindableProperty.Create(nameof(HasBorder), typeof(bool), typeof(CMTextbox), true);

        public bool HasBorder
        {
            get { return (bool)GetValue(HasBorderProperty); }
            set { SetValue(HasBorderProperty, value); }
        }
    }

    public class CMBorderTextbox : Entry
    {
    }

    public class CMBlue : Button
    {
    }

    public class CMBlack : Button
    {
    }

    public class CMCheckbox : Switch
    {
    }

    public class CMDatePicker : DatePicker
    {
    }

    public class CMPicker : Picker
    {
    }

    public class CMLabel : Label
    {
    }
}
