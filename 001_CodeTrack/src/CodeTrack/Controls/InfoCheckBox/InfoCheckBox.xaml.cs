/*
 * Declares a UserControl whose settable state lives in dependency properties, so that XAML can
 * bind and style it: a nullable checked flag, an enabled flag, content, an info value with a
 * maximum width, and a command with its parameter. The constructor only loads the control's markup
 * through InitializeComponent. Each CLR property just forwards to GetValue or SetValue and adds no
 * logic. The two check-related properties bind two-way by default, so a plain binding writes user
 * changes back to its source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CodeTrack.Controls.InfoCheckBox
{
    public partial class InfoCheckBox : UserControl
    {
        /// <summary>
        /// The default is written as 250.0 because WPF rejects a default whose type differs from
        /// the registered Double; an integer literal would throw when the type is initialized.
        /// </summary>
        public static readonly DependencyProperty InfoMaxWidthProperty =
            DependencyProperty.Register(nameof(InfoMaxWidth), typeof(Double), typeof(InfoCheckBox), new PropertyMetadata(250.0));

        /// <summary>
        /// Registered as Object so any value can be supplied, yet the default is an empty string
        /// rather than null.
        /// </summary>
        public static readonly DependencyProperty InfoProperty =
            DependencyProperty.Register(nameof(Info), typeof(Object), typeof(InfoCheckBox), new PropertyMetadata(""));

        /// <summary>
        /// Being nullable, null can be held as a third state beside true and false;
        /// BindsTwoWayByDefault makes a binding without an explicit Mode push changes back.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked),
                                         typeof(bool?), typeof(InfoCheckBox), new FrameworkPropertyMetadata((bool?)false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsCheckEnabledProperty = DependencyProperty.Register(nameof(IsCheckEnabled),
                                         typeof(bool), typeof(InfoCheckBox), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Null metadata leaves the default value null; the same holds for both command properties
        /// below.
        /// </summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(Object), typeof(InfoCheckBox), null);

        public static readonly DependencyProperty HyperlinkCommandProperty = DependencyProperty.Register(nameof(HyperlinkCommand), typeof(ICommand), typeof(InfoCheckBox), null);
        public static readonly DependencyProperty HyperlinkCommandParameterProperty = DependencyProperty.Register(nameof(HyperlinkCommandParameter), typeof(Object), typeof(InfoCheckBox), null);

        public InfoCheckBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bindings, styles and animations set values through the property system and bypass these
        /// wrappers, so logic added to a setter would not run for them.
        /// </summary>
        public double InfoMaxWidth
        {
            get { return (double)GetValue(InfoMaxWidthProperty); }
            set { SetValue(InfoMaxWidthProperty, value); }
        }

        public Object Info
        {
            get { return GetValue(InfoProperty); }
            set { SetValue(InfoProperty, value); }
        }

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public bool IsCheckEnabled
        {
            get { return (bool)GetValue(IsCheckEnabledProperty); }
            set { SetValue(IsCheckEnabledProperty, value); }
        }

        public Object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }
        public ICommand HyperlinkCommand
        {
            get { return (ICommand)GetValue(HyperlinkCommandProperty); }
            set { SetValue(HyperlinkCommandProperty, value); }
        }
        public Object HyperlinkCommandParameter
        {
            get { return GetValue(HyperlinkCommandParameterProperty); }
            set { SetValue(HyperlinkCommandParameterProperty, value); }
        }
    }
}
