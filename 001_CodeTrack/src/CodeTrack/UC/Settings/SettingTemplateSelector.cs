/*
 * Picks the data template for a setting from its Type: a check box for bool, an information
 * template for null, the library template for DeepTraceConfigView, and a text box for string and
 * every other type.
 */
using CodeTrack.Domain;
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.UC.Settings
{
   public class SettingTemplateSelector : DataTemplateSelector
   {
      public SettingTemplateSelector()
      {
      }

      public DataTemplate TextBoxTemplate { get; set; }
      public DataTemplate CheckBoxTemplate { get; set; }
      public DataTemplate DeepTraceLibraryTemplate { get; set; }
      public DataTemplate InformationTemplate { get; set; }

      public override DataTemplate SelectTemplate(object item, DependencyObject container)
      {
         // The item is cast with "as" and used without a null check, so it must be a Setting.
         var setting = item as Setting;
         if (setting.Type == typeof(bool))
         {
            return CheckBoxTemplate;
         }
         else if (setting.Type == typeof(string))
         {
            return TextBoxTemplate;
         }
         else if (setting.Type == typeof(DeepTrace.DeepTraceConfigView))
         {
            return DeepTraceLibraryTemplate;
         }
         else if (setting.Type == null)
         {
            return InformationTemplate;
         }
         else
         {
            return TextBoxTemplate;
         }
      }
   }
}
