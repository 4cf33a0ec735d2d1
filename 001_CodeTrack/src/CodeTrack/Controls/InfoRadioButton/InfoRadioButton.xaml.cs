/*
 * Declares a UserControl with bindable dependency properties for a text info value, a nullable
 * checked state, an enabled flag, arbitrary content and a group name. The constructor only loads
 * the markup, and each CLR property forwards to GetValue or SetValue without extra logic, so
 * values set through bindings never pass through the wrappers.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.Controls.InfoRadioButton
{
    public partial class InfoRadioButton : UserControl
    {
        /// <summary>
        /// Unlike the Object-typed counterpart on the check box control, this one is typed String,
        /// so the getter's cast expects text or null.
        /// </summary>
        public static readonly DependencyProperty InfoProperty =
            DependencyProperty.Register(nameof(Info), typeof(String), typeof(InfoRadioButton), new PropertyMetadata(""));

        /// <summary>
        /// Defaults to false, and BindsTwoWayByDefault means a binding with no explicit Mode writes
        /// the checked state back to its source.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked),
                                         typeof(bool?), typeof(InfoRadioButton), new FrameworkPropertyMetadata((bool?)false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsCheckEnabledProperty = DependencyProperty.Register(nameof(IsCheckEnabled),
                                         typeof(bool), typeof(InfoRadioButton), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Null metadata gives the content a default of null.
        /// </summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(Object), typeof(InfoRadioButton), null);

        /// <summary>
        /// Defaults to an empty string rather than null and also binds two-way by default, unlike
        /// the Content property above.
        /// </summary>
        public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register(nameof(GroupName), typeof(String), typeof(InfoRadioButton),
                                         new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public InfoRadioButton()
        {
            InitializeComponent();
        }

        public String Info
        {
            get { return (string)GetValue(InfoProperty); }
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
        /// <summary>
        /// Declared with the lowercase string alias, which is the same type as the String used when
        /// registering GroupNameProperty.
        /// </summary>
        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set { SetValue(GroupNameProperty, value); }
        }
    }
}
