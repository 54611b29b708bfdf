#pragma warning disable 1591

namespace TORBETEC.App.TORBETEC_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private object get_174_ProgressRing_Maximum(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }
        private void set_174_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double)Value;
        }
        private object get_175_ProgressRing_Minimum(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }
        private void set_175_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double)Value;
        }
        private object get_176_ProgressRing_TemplateSettings(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }
        private object get_177_ProgressRing_Value(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }
        private void set_177_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double)Value;
        }
        private object get_178_ItemsRepeaterScrollHost_ScrollViewer(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.ScrollViewer)((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).ScrollViewer;
        }
        private void set_178_ItemsRepeaterScrollHost_ScrollViewer(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).ScrollViewer = (global::Microsoft.UI.Xaml.Controls.ScrollViewer)Value;
        }
        private object get_179_ItemsRepeaterScrollHost_CurrentAnchor(object instance)
        {
            return (global::Microsoft.UI.Xaml.UIElement)((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).CurrentAnchor;
        }
        private object get_180_ItemsRepeaterScrollHost_HorizontalAnchorRatio(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).HorizontalAnchorRatio;
        }
        private void set_180_ItemsRepeaterScrollHost_HorizontalAnchorRatio(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).HorizontalAnchorRatio = (global::System.Double)Value;
        }
        private object get_181_ItemsRepeaterScrollHost_VerticalAnchorRatio(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).VerticalAnchorRatio;
        }
        private void set_181_ItemsRepeaterScrollHost_VerticalAnchorRatio(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost)instance).VerticalAnchorRatio = (global::System.Double)Value;
        }
        private object get_182_UniformGridLayout_MinItemWidth(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemWidth;
        }
        private void set_182_UniformGridLayout_MinItemWidth(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemWidth = (global::System.Double)Value;
        }
        private object get_183_UniformGridLayout_MinItemHeight(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemHeight;
        }
        private void set_183_UniformGridLayout_MinItemHeight(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemHeight = (global::System.Double)Value;
        }
        private object get_184_UniformGridLayout_MinRowSpacing(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinRowSpacing;
        }
        private void set_184_UniformGridLayout_MinRowSpacing(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinRowSpacing = (global::System.Double)Value;
        }
        private object get_185_UniformGridLayout_MinColumnSpacing(object instance)
        {
            return (double)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinColumnSpacing;
        }
        private void set_185_UniformGridLayout_MinColumnSpacing(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinColumnSpacing = (global::System.Double)Value;
        }
        private object get_186_UniformGridLayout_ItemsStretch(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsStretch;
        }
        private void set_186_UniformGridLayout_ItemsStretch(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsStretch = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch)Value;
        }
        private object get_187_UniformGridLayout_ItemsJustification(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsJustification;
        }
        private void set_187_UniformGridLayout_ItemsJustification(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsJustification = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification)Value;
        }
        private object get_188_UniformGridLayout_MaximumRowsOrColumns(object instance)
        {
            return (int)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MaximumRowsOrColumns;
        }
        private void set_188_UniformGridLayout_MaximumRowsOrColumns(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MaximumRowsOrColumns = (global::System.Int32)Value;
        }
        private object get_189_UniformGridLayout_Orientation(object instance)
        {
            return (global::Microsoft.UI.Xaml.Controls.Orientation)((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).Orientation;
        }
        private void set_189_UniformGridLayout_Orientation(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
        }
        private object get_190_RadioButtons_Items(object instance)
        {
            return (global::System.Collections.Generic.IList<global::System.Object>)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Items;
        }
        private object get_191_RadioButtons_MaxColumns(object instance)
        {
            return (int)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).MaxColumns;
        }
        private void set_191_RadioButtons_MaxColumns(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).MaxColumns = (global::System.Int32)Value;
        }
        private object get_192_RadioButtons_ItemTemplate(object instance)
        {
            return (global::Microsoft.UI.Xaml.DataTemplate)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemTemplate;
        }
        private void set_192_RadioButtons_ItemTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_193_RadioButtons_Header(object instance)
        {
            return (object)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Header;
        }
        private void set_193_RadioButtons_Header(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Header = (global::System.Object)Value;
        }
        private object get_194_RadioButtons_HeaderTemplate(object instance)
        {
            return (global::Microsoft.UI.Xaml.DataTemplate)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).HeaderTemplate;
        }
        private void set_194_RadioButtons_HeaderTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_195_RadioButtons_ItemsSource(object instance)
        {
            return (global::System.Object)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemsSource;
        }
        private void set_195_RadioButtons_ItemsSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemsSource = (global::System.Object)Value;
        }
        private object get_196_RadioButtons_SelectedIndex(object instance)
        {
            return (int)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedIndex;
        }
        private void set_196_RadioButtons_SelectedIndex(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedIndex = (global::System.Int32)Value;
        }
        private object get_197_RadioButtons_SelectedItem(object instance)
        {
            return (object)((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedItem;
        }
        private void set_197_RadioButtons_SelectedItem(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedItem = (global::System.Object)Value;
        }
        private object get_198_SftExampleDialog_Result(object instance)
        {
            return (object)((global::TORBETEC.App.Views.SftExampleDialog)instance).Result;
        }
        private object get_199_WindowCaption_Caption(object instance)
        {
            return (string)((global::TORBETEC.App.Views.WindowCaption)instance).Caption;
        }
        private void set_199_WindowCaption_Caption(object instance, object Value)
        {
            ((global::TORBETEC.App.Views.WindowCaption)instance).Caption = (global::System.String)Value;
        }
    }
}

#pragma warning restore 1591
