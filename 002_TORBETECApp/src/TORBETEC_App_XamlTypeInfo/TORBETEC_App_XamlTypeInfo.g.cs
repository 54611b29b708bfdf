#pragma warning disable 1591

namespace TORBETEC.App.TORBETEC_App_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal partial class XamlTypeInfoProvider
    {
        private string[] _typeNameTable;

        private global::System.Type[] _typeTable;

        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName;

        private global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType;

        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;

            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type,out xamlType))
                {
                    return xamlType;
                }
                var typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType is null || (xamlType is XamlUserType userType && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var otherType = CheckOtherMetadataProvidersForType(type);
                    if (otherType != null)
                    {
                        if (otherType.IsConstructible || xamlType is null)
                        {
                            xamlType = otherType;
                        }
                    }
                }
                if (xamlType is not null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (global::System.String.IsNullOrEmpty(typeName))
            {
                return null;
            }

            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;

            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName,out xamlType))
                {
                    return xamlType;
                }
                var typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType is null || (xamlType is XamlUserType userType && userType.IsReturnTypeStub && !userType.IsLocalType))
                {
                    var otherType = CheckOtherMetadataProvidersForName(typeName);
                    if (otherType != null)
                    {
                        if (otherType.IsConstructible || xamlType is null)
                        {
                            xamlType = otherType;
                        }
                    }
                }
                if (xamlType is not null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (global::System.String.IsNullOrEmpty(longMemberName))
            {
                return null;
            }

            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName,out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember is not null)
                {
                    _xamlMembers.Add(longMemberName,xamlMember);
                }
            }
            return xamlMember;
        }

        private void InitTypeTables()
        {
            _typeNameTable = new string[138];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "TORBETEC.App.Views.StableComboWidth";
            _typeNameTable[5] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[6] = "Microsoft.UI.Xaml.Media.MicaBackdrop";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Media.SystemBackdrop";
            _typeNameTable[8] = "Microsoft.UI.Composition.SystemBackdrops.MicaKind";
            _typeNameTable[9] = "System.Enum";
            _typeNameTable[10] = "System.ValueType";
            _typeNameTable[11] = "TORBETEC.App.Views.ThemeSwatch";
            _typeNameTable[12] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[13] = "Microsoft.UI.Xaml.Controls.TeachingTip";
            _typeNameTable[14] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[15] = "Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[16] = "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode";
            _typeNameTable[17] = "System.Windows.Input.ICommand";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[19] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[20] = "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode";
            _typeNameTable[21] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[22] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[23] = "String";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility";
            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings";
            _typeNameTable[26] = "TORBETEC.App.Localisation.LiveStrings";
            _typeNameTable[27] = "TORBETEC.App.Localisation.Str";
            _typeNameTable[28] = "Microsoft.UI.Xaml.Markup.MarkupExtension";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Controls.NavigationView";
            _typeNameTable[30] = "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";
            _typeNameTable[31] = "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";
            _typeNameTable[32] = "Double";
            _typeNameTable[33] = "Microsoft.UI.Xaml.Controls.AutoSuggestBox";
            _typeNameTable[34] = "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";
            _typeNameTable[35] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[36] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[38] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";
            _typeNameTable[40] = "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";
            _typeNameTable[41] = "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";
            _typeNameTable[42] = "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";
            _typeNameTable[43] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[44] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[45] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[46] = "Microsoft.UI.Xaml.Controls.TitleBar";
            _typeNameTable[47] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[48] = "Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings";
            _typeNameTable[49] = "Microsoft.UI.Xaml.Controls.ImageIconSource";
            _typeNameTable[50] = "Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[51] = "TORBETEC.App.MainWindow";
            _typeNameTable[52] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[53] = "Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[54] = "Microsoft.UI.Xaml.Controls.Primitives.Thumb";
            _typeNameTable[55] = "TORBETEC.App.Views.AboutPage";
            _typeNameTable[56] = "Microsoft.UI.Xaml.Controls.Page";
            _typeNameTable[57] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[58] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[59] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[60] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[61] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[62] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[63] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[64] = "TORBETEC.App.Views.HorizontalFlowPanel";
            _typeNameTable[65] = "Microsoft.UI.Xaml.Controls.Panel";
            _typeNameTable[66] = "Microsoft.UI.Xaml.Controls.NumberBox";
            _typeNameTable[67] = "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";
            _typeNameTable[68] = "Windows.Globalization.NumberFormatting.INumberFormatter2";
            _typeNameTable[69] = "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";
            _typeNameTable[70] = "Microsoft.UI.Xaml.Media.SolidColorBrush";
            _typeNameTable[71] = "Microsoft.UI.Xaml.TextReadingOrder";
            _typeNameTable[72] = "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";
            _typeNameTable[73] = "TORBETEC.App.Views.AnswerComparisonPage";
            _typeNameTable[74] = "TORBETEC.App.Views.ChatBubbleTemplateSelector";
            _typeNameTable[75] = "TORBETEC.App.Views.HeroPanel";
            _typeNameTable[76] = "TORBETEC.App.Views.ExternalResourcePanel";
            _typeNameTable[77] = "TORBETEC.App.Views.StatusPill";
            _typeNameTable[78] = "TORBETEC.App.Views.ChatPage";
            _typeNameTable[79] = "TORBETEC.App.Views.CourseBar";
            _typeNameTable[80] = "TORBETEC.App.Converters.HexBrushConverter";
            _typeNameTable[81] = "TORBETEC.App.Views.EmptyState";
            _typeNameTable[82] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[83] = "Microsoft.UI.Xaml.Controls.ItemsRepeater";
            _typeNameTable[84] = "Microsoft.UI.Xaml.Controls.Layout";
            _typeNameTable[85] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[86] = "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider";
            _typeNameTable[87] = "Microsoft.UI.Xaml.Controls.ItemsSourceView";
            _typeNameTable[88] = "Microsoft.UI.Xaml.Controls.StackLayout";
            _typeNameTable[89] = "Microsoft.UI.Xaml.Controls.VirtualizingLayout";
            _typeNameTable[90] = "Microsoft.UI.Xaml.Controls.Orientation";
            _typeNameTable[91] = "Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation";
            _typeNameTable[92] = "TORBETEC.App.Views.DataPage";
            _typeNameTable[93] = "TORBETEC.App.Views.DpoEditorPage";
            _typeNameTable[94] = "ScottPlot.WinUI.WinUIPlot";
            _typeNameTable[95] = "ScottPlot.Plot";
            _typeNameTable[96] = "ScottPlot.IMultiplot";
            _typeNameTable[97] = "SkiaSharp.GRContext";
            _typeNameTable[98] = "SkiaSharp.GRRecordingContext";
            _typeNameTable[99] = "SkiaSharp.SKObject";
            _typeNameTable[100] = "SkiaSharp.SKNativeObject";
            _typeNameTable[101] = "ScottPlot.IPlotMenu";
            _typeNameTable[102] = "ScottPlot.Interactivity.UserInputProcessor";
            _typeNameTable[103] = "Single";
            _typeNameTable[104] = "TORBETEC.App.Views.FineTuningPage";
            _typeNameTable[105] = "TORBETEC.App.Views.LearnPage";
            _typeNameTable[106] = "TORBETEC.App.Views.Metric";
            _typeNameTable[107] = "Microsoft.UI.Xaml.Controls.TreeView";
            _typeNameTable[108] = "Microsoft.UI.Xaml.Controls.TreeViewSelectionMode";
            _typeNameTable[109] = "Microsoft.UI.Xaml.Media.Animation.TransitionCollection";
            _typeNameTable[110] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeNameTable[111] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[112] = "Int32";
            _typeNameTable[113] = "TORBETEC.App.Views.ModelsPage";
            _typeNameTable[114] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[115] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[116] = "TORBETEC.App.Views.Playgrounds.NextTokenPlayground";
            _typeNameTable[117] = "TORBETEC.App.Views.Playgrounds.ParametersPlayground";
            _typeNameTable[118] = "Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost";
            _typeNameTable[119] = "Microsoft.UI.Xaml.Controls.ScrollViewer";
            _typeNameTable[120] = "Microsoft.UI.Xaml.Controls.UniformGridLayout";
            _typeNameTable[121] = "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch";
            _typeNameTable[122] = "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification";
            _typeNameTable[123] = "TORBETEC.App.Views.Playgrounds.TokenizerPlayground";
            _typeNameTable[124] = "TORBETEC.App.Views.RunsPage";
            _typeNameTable[125] = "Microsoft.UI.Xaml.Controls.RadioButtons";
            _typeNameTable[126] = "TORBETEC.App.Views.SamplePage";
            _typeNameTable[127] = "TORBETEC.App.Views.SettingsPage";
            _typeNameTable[128] = "TORBETEC.App.Views.SetupPage";
            _typeNameTable[129] = "TORBETEC.App.Views.SftEditorPage";
            _typeNameTable[130] = "TORBETEC.App.Views.SftExampleDialog";
            _typeNameTable[131] = "Microsoft.UI.Xaml.Controls.ContentDialog";
            _typeNameTable[132] = "TORBETEC.Core.Sft.SftExample";
            _typeNameTable[133] = "TORBETEC.App.Views.TokenizerPage";
            _typeNameTable[134] = "TORBETEC.App.Views.TracePage";
            _typeNameTable[135] = "TORBETEC.App.Views.VisionPage";
            _typeNameTable[136] = "TORBETEC.App.Views.WikiPage";
            _typeNameTable[137] = "TORBETEC.App.Views.WindowCaption";

            _typeTable = new global::System.Type[138];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::TORBETEC.App.Views.StableComboWidth);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[6] = typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Media.SystemBackdrop);
            _typeTable[8] = typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind);
            _typeTable[9] = typeof(global::System.Enum);
            _typeTable[10] = typeof(global::System.ValueType);
            _typeTable[11] = typeof(global::TORBETEC.App.Views.ThemeSwatch);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[13] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[16] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode);
            _typeTable[17] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[23] = typeof(global::System.String);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings);
            _typeTable[26] = typeof(global::TORBETEC.App.Localisation.LiveStrings);
            _typeTable[27] = typeof(global::TORBETEC.App.Localisation.Str);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Markup.MarkupExtension);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[32] = typeof(global::System.Double);
            _typeTable[33] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[35] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[45] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[46] = typeof(global::Microsoft.UI.Xaml.Controls.TitleBar);
            _typeTable[47] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[48] = typeof(global::Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings);
            _typeTable[49] = typeof(global::Microsoft.UI.Xaml.Controls.ImageIconSource);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[51] = typeof(global::TORBETEC.App.MainWindow);
            _typeTable[52] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[53] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[54] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.Thumb);
            _typeTable[55] = typeof(global::TORBETEC.App.Views.AboutPage);
            _typeTable[56] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[57] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[58] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[59] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[60] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[61] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[62] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[63] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[64] = typeof(global::TORBETEC.App.Views.HorizontalFlowPanel);
            _typeTable[65] = typeof(global::Microsoft.UI.Xaml.Controls.Panel);
            _typeTable[66] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[68] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[69] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[70] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[71] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[72] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[73] = typeof(global::TORBETEC.App.Views.AnswerComparisonPage);
            _typeTable[74] = typeof(global::TORBETEC.App.Views.ChatBubbleTemplateSelector);
            _typeTable[75] = typeof(global::TORBETEC.App.Views.HeroPanel);
            _typeTable[76] = typeof(global::TORBETEC.App.Views.ExternalResourcePanel);
            _typeTable[77] = typeof(global::TORBETEC.App.Views.StatusPill);
            _typeTable[78] = typeof(global::TORBETEC.App.Views.ChatPage);
            _typeTable[79] = typeof(global::TORBETEC.App.Views.CourseBar);
            _typeTable[80] = typeof(global::TORBETEC.App.Converters.HexBrushConverter);
            _typeTable[81] = typeof(global::TORBETEC.App.Views.EmptyState);
            _typeTable[82] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[83] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater);
            _typeTable[84] = typeof(global::Microsoft.UI.Xaml.Controls.Layout);
            _typeTable[85] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[86] = typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider);
            _typeTable[87] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView);
            _typeTable[88] = typeof(global::Microsoft.UI.Xaml.Controls.StackLayout);
            _typeTable[89] = typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout);
            _typeTable[90] = typeof(global::Microsoft.UI.Xaml.Controls.Orientation);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation);
            _typeTable[92] = typeof(global::TORBETEC.App.Views.DataPage);
            _typeTable[93] = typeof(global::TORBETEC.App.Views.DpoEditorPage);
            _typeTable[94] = typeof(global::ScottPlot.WinUI.WinUIPlot);
            _typeTable[95] = typeof(global::ScottPlot.Plot);
            _typeTable[96] = typeof(global::ScottPlot.IMultiplot);
            _typeTable[97] = typeof(global::SkiaSharp.GRContext);
            _typeTable[98] = typeof(global::SkiaSharp.GRRecordingContext);
            _typeTable[99] = typeof(global::SkiaSharp.SKObject);
            _typeTable[100] = typeof(global::SkiaSharp.SKNativeObject);
            _typeTable[101] = typeof(global::ScottPlot.IPlotMenu);
            _typeTable[102] = typeof(global::ScottPlot.Interactivity.UserInputProcessor);
            _typeTable[103] = typeof(global::System.Single);
            _typeTable[104] = typeof(global::TORBETEC.App.Views.FineTuningPage);
            _typeTable[105] = typeof(global::TORBETEC.App.Views.LearnPage);
            _typeTable[106] = typeof(global::TORBETEC.App.Views.Metric);
            _typeTable[107] = typeof(global::Microsoft.UI.Xaml.Controls.TreeView);
            _typeTable[108] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode);
            _typeTable[109] = typeof(global::Microsoft.UI.Xaml.Media.Animation.TransitionCollection);
            _typeTable[110] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
            _typeTable[111] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[112] = typeof(global::System.Int32);
            _typeTable[113] = typeof(global::TORBETEC.App.Views.ModelsPage);
            _typeTable[114] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[115] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[116] = typeof(global::TORBETEC.App.Views.Playgrounds.NextTokenPlayground);
            _typeTable[117] = typeof(global::TORBETEC.App.Views.Playgrounds.ParametersPlayground);
            _typeTable[118] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost);
            _typeTable[119] = typeof(global::Microsoft.UI.Xaml.Controls.ScrollViewer);
            _typeTable[120] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout);
            _typeTable[121] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch);
            _typeTable[122] = typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification);
            _typeTable[123] = typeof(global::TORBETEC.App.Views.Playgrounds.TokenizerPlayground);
            _typeTable[124] = typeof(global::TORBETEC.App.Views.RunsPage);
            _typeTable[125] = typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons);
            _typeTable[126] = typeof(global::TORBETEC.App.Views.SamplePage);
            _typeTable[127] = typeof(global::TORBETEC.App.Views.SettingsPage);
            _typeTable[128] = typeof(global::TORBETEC.App.Views.SetupPage);
            _typeTable[129] = typeof(global::TORBETEC.App.Views.SftEditorPage);
            _typeTable[130] = typeof(global::TORBETEC.App.Views.SftExampleDialog);
            _typeTable[131] = typeof(global::Microsoft.UI.Xaml.Controls.ContentDialog);
            _typeTable[132] = typeof(global::TORBETEC.Core.Sft.SftExample);
            _typeTable[133] = typeof(global::TORBETEC.App.Views.TokenizerPage);
            _typeTable[134] = typeof(global::TORBETEC.App.Views.TracePage);
            _typeTable[135] = typeof(global::TORBETEC.App.Views.VisionPage);
            _typeTable[136] = typeof(global::TORBETEC.App.Views.WikiPage);
            _typeTable[137] = typeof(global::TORBETEC.App.Views.WindowCaption);
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (var i=0; i<_typeNameTable.Length; i++)
            {
                if(global::System.String.CompareOrdinal(_typeNameTable[i],typeName)==0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (var i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        private object Activate_0_XamlControlsResources() => new global::Microsoft.UI.Xaml.Controls.XamlControlsResources();
        private object Activate_6_MicaBackdrop() => new global::Microsoft.UI.Xaml.Media.MicaBackdrop();
        private object Activate_11_ThemeSwatch() => new global::TORBETEC.App.Views.ThemeSwatch();
        private object Activate_13_TeachingTip() => new global::Microsoft.UI.Xaml.Controls.TeachingTip();
        private object Activate_25_TeachingTipTemplateSettings() => new global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings();
        private object Activate_26_LiveStrings() => new global::TORBETEC.App.Localisation.LiveStrings();
        private object Activate_27_Str() => new global::TORBETEC.App.Localisation.Str();
        private object Activate_29_NavigationView() => new global::Microsoft.UI.Xaml.Controls.NavigationView();
        private object Activate_42_NavigationViewTemplateSettings() => new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings();
        private object Activate_43_ProgressBar() => new global::Microsoft.UI.Xaml.Controls.ProgressBar();
        private object Activate_46_TitleBar() => new global::Microsoft.UI.Xaml.Controls.TitleBar();
        private object Activate_48_TitleBarTemplateSettings() => new global::Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings();
        private object Activate_49_ImageIconSource() => new global::Microsoft.UI.Xaml.Controls.ImageIconSource();
        private object Activate_55_AboutPage() => new global::TORBETEC.App.Views.AboutPage();
        private object Activate_57_InfoBar() => new global::Microsoft.UI.Xaml.Controls.InfoBar();
        private object Activate_60_InfoBarTemplateSettings() => new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings();
        private object Activate_61_Expander() => new global::Microsoft.UI.Xaml.Controls.Expander();
        private object Activate_64_HorizontalFlowPanel() => new global::TORBETEC.App.Views.HorizontalFlowPanel();
        private object Activate_66_NumberBox() => new global::Microsoft.UI.Xaml.Controls.NumberBox();
        private object Activate_73_AnswerComparisonPage() => new global::TORBETEC.App.Views.AnswerComparisonPage();
        private object Activate_74_ChatBubbleTemplateSelector() => new global::TORBETEC.App.Views.ChatBubbleTemplateSelector();
        private object Activate_75_HeroPanel() => new global::TORBETEC.App.Views.HeroPanel();
        private object Activate_76_ExternalResourcePanel() => new global::TORBETEC.App.Views.ExternalResourcePanel();
        private object Activate_77_StatusPill() => new global::TORBETEC.App.Views.StatusPill();
        private object Activate_78_ChatPage() => new global::TORBETEC.App.Views.ChatPage();
        private object Activate_79_CourseBar() => new global::TORBETEC.App.Views.CourseBar();
        private object Activate_80_HexBrushConverter() => new global::TORBETEC.App.Converters.HexBrushConverter();
        private object Activate_81_EmptyState() => new global::TORBETEC.App.Views.EmptyState();
        private object Activate_83_ItemsRepeater() => new global::Microsoft.UI.Xaml.Controls.ItemsRepeater();
        private object Activate_86_ItemCollectionTransitionProvider() => new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider();
        private object Activate_88_StackLayout() => new global::Microsoft.UI.Xaml.Controls.StackLayout();
        private object Activate_89_VirtualizingLayout() => new global::Microsoft.UI.Xaml.Controls.VirtualizingLayout();
    }
}

#pragma warning restore 1591
