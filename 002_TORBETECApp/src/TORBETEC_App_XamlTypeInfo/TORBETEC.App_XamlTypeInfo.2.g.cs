namespace TORBETEC.App.TORBETEC_App_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember xamlMember = null;

            switch (longMemberName)
            {
            case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "UseCompactResources", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
                    xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
                }
                break;

            case "TORBETEC.App.Views.StableComboWidth.Enabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.StableComboWidth");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Enabled", "Boolean");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.DependencyObject");
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_1_StableComboWidth_Enabled;
                    xamlMember.Setter = set_1_StableComboWidth_Enabled;
                }
                break;

            case "Microsoft.UI.Xaml.Media.MicaBackdrop.Kind":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.MicaBackdrop");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Kind", "Microsoft.UI.Composition.SystemBackdrops.MicaKind");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_2_MicaBackdrop_Kind;
                    xamlMember.Setter = set_2_MicaBackdrop_Kind;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.Target":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Target", "Microsoft.UI.Xaml.FrameworkElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_3_TeachingTip_Target;
                    xamlMember.Setter = set_3_TeachingTip_Target;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.IsLightDismissEnabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsLightDismissEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_4_TeachingTip_IsLightDismissEnabled;
                    xamlMember.Setter = set_4_TeachingTip_IsLightDismissEnabled;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.PreferredPlacement":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PreferredPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_5_TeachingTip_PreferredPlacement;
                    xamlMember.Setter = set_5_TeachingTip_PreferredPlacement;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonContent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonContent", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_TeachingTip_CloseButtonContent;
                    xamlMember.Setter = set_6_TeachingTip_CloseButtonContent;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonContent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ActionButtonContent", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_TeachingTip_ActionButtonContent;
                    xamlMember.Setter = set_7_TeachingTip_ActionButtonContent;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommand":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ActionButtonCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_TeachingTip_ActionButtonCommand;
                    xamlMember.Setter = set_8_TeachingTip_ActionButtonCommand;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommandParameter":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ActionButtonCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_9_TeachingTip_ActionButtonCommandParameter;
                    xamlMember.Setter = set_9_TeachingTip_ActionButtonCommandParameter;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonStyle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ActionButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_10_TeachingTip_ActionButtonStyle;
                    xamlMember.Setter = set_10_TeachingTip_ActionButtonStyle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommand":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_11_TeachingTip_CloseButtonCommand;
                    xamlMember.Setter = set_11_TeachingTip_CloseButtonCommand;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommandParameter":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_12_TeachingTip_CloseButtonCommandParameter;
                    xamlMember.Setter = set_12_TeachingTip_CloseButtonCommandParameter;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonStyle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_13_TeachingTip_CloseButtonStyle;
                    xamlMember.Setter = set_13_TeachingTip_CloseButtonStyle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeroContent", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_14_TeachingTip_HeroContent;
                    xamlMember.Setter = set_14_TeachingTip_HeroContent;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContentPlacement":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeroContentPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_15_TeachingTip_HeroContentPlacement;
                    xamlMember.Setter = set_15_TeachingTip_HeroContentPlacement;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.IconSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_16_TeachingTip_IconSource;
                    xamlMember.Setter = set_16_TeachingTip_IconSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.IsOpen":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_17_TeachingTip_IsOpen;
                    xamlMember.Setter = set_17_TeachingTip_IsOpen;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.PlacementMargin":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PlacementMargin", "Microsoft.UI.Xaml.Thickness");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_18_TeachingTip_PlacementMargin;
                    xamlMember.Setter = set_18_TeachingTip_PlacementMargin;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.ShouldConstrainToRootBounds":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ShouldConstrainToRootBounds", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_19_TeachingTip_ShouldConstrainToRootBounds;
                    xamlMember.Setter = set_19_TeachingTip_ShouldConstrainToRootBounds;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.Subtitle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Subtitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_20_TeachingTip_Subtitle;
                    xamlMember.Setter = set_20_TeachingTip_Subtitle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.TailVisibility":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TailVisibility", "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_21_TeachingTip_TailVisibility;
                    xamlMember.Setter = set_21_TeachingTip_TailVisibility;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_22_TeachingTip_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TeachingTip.Title":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_23_TeachingTip_Title;
                    xamlMember.Setter = set_23_TeachingTip_Title;
                }
                break;

            case "TORBETEC.App.Localisation.LiveStrings.Keys":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Localisation.LiveStrings");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Keys", "String");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.DependencyObject");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_24_LiveStrings_Keys;
                    xamlMember.Setter = set_24_LiveStrings_Keys;
                }
                break;

            case "TORBETEC.App.Localisation.Str.Key":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Localisation.Str");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Key", "String");
                    xamlMember.Getter = get_25_Str_Key;
                    xamlMember.Setter = set_25_Str_Key;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackButtonVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible", "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_26_NavigationView_IsBackButtonVisible;
                    xamlMember.Setter = set_26_NavigationView_IsBackButtonVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsSettingsVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsSettingsVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_27_NavigationView_IsSettingsVisible;
                    xamlMember.Setter = set_27_NavigationView_IsSettingsVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsTitleBarAutoPaddingEnabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsTitleBarAutoPaddingEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_28_NavigationView_IsTitleBarAutoPaddingEnabled;
                    xamlMember.Setter = set_28_NavigationView_IsTitleBarAutoPaddingEnabled;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayMode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PaneDisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_29_NavigationView_PaneDisplayMode;
                    xamlMember.Setter = set_29_NavigationView_PaneDisplayMode;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.OpenPaneLength":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "OpenPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_30_NavigationView_OpenPaneLength;
                    xamlMember.Setter = set_30_NavigationView_OpenPaneLength;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.AlwaysShowHeader":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "AlwaysShowHeader", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_31_NavigationView_AlwaysShowHeader;
                    xamlMember.Setter = set_31_NavigationView_AlwaysShowHeader;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.AutoSuggestBox":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "AutoSuggestBox", "Microsoft.UI.Xaml.Controls.AutoSuggestBox");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_32_NavigationView_AutoSuggestBox;
                    xamlMember.Setter = set_32_NavigationView_AutoSuggestBox;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.CompactModeThresholdWidth":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CompactModeThresholdWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_33_NavigationView_CompactModeThresholdWidth;
                    xamlMember.Setter = set_33_NavigationView_CompactModeThresholdWidth;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.CompactPaneLength":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CompactPaneLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_34_NavigationView_CompactPaneLength;
                    xamlMember.Setter = set_34_NavigationView_CompactPaneLength;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.ContentOverlay":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ContentOverlay", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_35_NavigationView_ContentOverlay;
                    xamlMember.Setter = set_35_NavigationView_ContentOverlay;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.DisplayMode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "DisplayMode", "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_36_NavigationView_DisplayMode;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.ExpandedModeThresholdWidth":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ExpandedModeThresholdWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_37_NavigationView_ExpandedModeThresholdWidth;
                    xamlMember.Setter = set_37_NavigationView_ExpandedModeThresholdWidth;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItems":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "FooterMenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_38_NavigationView_FooterMenuItems;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItemsSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "FooterMenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_39_NavigationView_FooterMenuItemsSource;
                    xamlMember.Setter = set_39_NavigationView_FooterMenuItemsSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.Header":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_40_NavigationView_Header;
                    xamlMember.Setter = set_40_NavigationView_Header;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.HeaderTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_41_NavigationView_HeaderTemplate;
                    xamlMember.Setter = set_41_NavigationView_HeaderTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackEnabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsBackEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_42_NavigationView_IsBackEnabled;
                    xamlMember.Setter = set_42_NavigationView_IsBackEnabled;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpen":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsPaneOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_43_NavigationView_IsPaneOpen;
                    xamlMember.Setter = set_43_NavigationView_IsPaneOpen;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneToggleButtonVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_44_NavigationView_IsPaneToggleButtonVisible;
                    xamlMember.Setter = set_44_NavigationView_IsPaneToggleButtonVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsPaneVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_45_NavigationView_IsPaneVisible;
                    xamlMember.Setter = set_45_NavigationView_IsPaneVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_46_NavigationView_MenuItemContainerStyle;
                    xamlMember.Setter = set_46_NavigationView_MenuItemContainerStyle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyleSelector":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_47_NavigationView_MenuItemContainerStyleSelector;
                    xamlMember.Setter = set_47_NavigationView_MenuItemContainerStyleSelector;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MenuItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_48_NavigationView_MenuItemTemplate;
                    xamlMember.Setter = set_48_NavigationView_MenuItemTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplateSelector":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MenuItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_49_NavigationView_MenuItemTemplateSelector;
                    xamlMember.Setter = set_49_NavigationView_MenuItemTemplateSelector;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItems":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MenuItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_50_NavigationView_MenuItems;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemsSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MenuItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_51_NavigationView_MenuItemsSource;
                    xamlMember.Setter = set_51_NavigationView_MenuItemsSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.OverflowLabelMode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "OverflowLabelMode", "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_52_NavigationView_OverflowLabelMode;
                    xamlMember.Setter = set_52_NavigationView_OverflowLabelMode;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.PaneCustomContent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PaneCustomContent", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_53_NavigationView_PaneCustomContent;
                    xamlMember.Setter = set_53_NavigationView_PaneCustomContent;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.PaneFooter":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PaneFooter", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_54_NavigationView_PaneFooter;
                    xamlMember.Setter = set_54_NavigationView_PaneFooter;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.PaneHeader":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PaneHeader", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_55_NavigationView_PaneHeader;
                    xamlMember.Setter = set_55_NavigationView_PaneHeader;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.PaneTitle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PaneTitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_56_NavigationView_PaneTitle;
                    xamlMember.Setter = set_56_NavigationView_PaneTitle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.PaneToggleButtonStyle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PaneToggleButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_57_NavigationView_PaneToggleButtonStyle;
                    xamlMember.Setter = set_57_NavigationView_PaneToggleButtonStyle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.SelectedItem":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_58_NavigationView_SelectedItem;
                    xamlMember.Setter = set_58_NavigationView_SelectedItem;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.SelectionFollowsFocus":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectionFollowsFocus", "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_59_NavigationView_SelectionFollowsFocus;
                    xamlMember.Setter = set_59_NavigationView_SelectionFollowsFocus;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.SettingsItem":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SettingsItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_60_NavigationView_SettingsItem;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.ShoulderNavigationEnabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ShoulderNavigationEnabled", "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_61_NavigationView_ShoulderNavigationEnabled;
                    xamlMember.Setter = set_61_NavigationView_ShoulderNavigationEnabled;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NavigationView.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_62_NavigationView_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_63_ProgressBar_IsIndeterminate;
                    xamlMember.Setter = set_63_ProgressBar_IsIndeterminate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ShowError", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_64_ProgressBar_ShowError;
                    xamlMember.Setter = set_64_ProgressBar_ShowError;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ShowPaused", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_65_ProgressBar_ShowPaused;
                    xamlMember.Setter = set_65_ProgressBar_ShowPaused;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                    xamlMember.Getter = get_66_ProgressBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.Content":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Content", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_67_TitleBar_Content;
                    xamlMember.Setter = set_67_TitleBar_Content;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.Title":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_68_TitleBar_Title;
                    xamlMember.Setter = set_68_TitleBar_Title;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.IconSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_69_TitleBar_IconSource;
                    xamlMember.Setter = set_69_TitleBar_IconSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.IsBackButtonEnabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsBackButtonEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_70_TitleBar_IsBackButtonEnabled;
                    xamlMember.Setter = set_70_TitleBar_IsBackButtonEnabled;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.IsBackButtonVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_71_TitleBar_IsBackButtonVisible;
                    xamlMember.Setter = set_71_TitleBar_IsBackButtonVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.IsPaneToggleButtonVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_72_TitleBar_IsPaneToggleButtonVisible;
                    xamlMember.Setter = set_72_TitleBar_IsPaneToggleButtonVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.LeftHeader":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "LeftHeader", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_73_TitleBar_LeftHeader;
                    xamlMember.Setter = set_73_TitleBar_LeftHeader;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.RightHeader":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "RightHeader", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_74_TitleBar_RightHeader;
                    xamlMember.Setter = set_74_TitleBar_RightHeader;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.Subtitle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Subtitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_75_TitleBar_Subtitle;
                    xamlMember.Setter = set_75_TitleBar_Subtitle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TitleBar.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TitleBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_76_TitleBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ImageIconSource.ImageSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ImageIconSource");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ImageSource", "Microsoft.UI.Xaml.Media.ImageSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_77_ImageIconSource_ImageSource;
                    xamlMember.Setter = set_77_ImageIconSource_ImageSource;
                }
                break;

            case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TopLeft", "Double");
                    xamlMember.Getter = get_78_CornerRadius_TopLeft;
                    xamlMember.Setter = set_78_CornerRadius_TopLeft;
                }
                break;

            case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TopRight", "Double");
                    xamlMember.Getter = get_79_CornerRadius_TopRight;
                    xamlMember.Setter = set_79_CornerRadius_TopRight;
                }
                break;

            case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "BottomRight", "Double");
                    xamlMember.Getter = get_80_CornerRadius_BottomRight;
                    xamlMember.Setter = set_80_CornerRadius_BottomRight;
                }
                break;

            case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "BottomLeft", "Double");
                    xamlMember.Getter = get_81_CornerRadius_BottomLeft;
                    xamlMember.Setter = set_81_CornerRadius_BottomLeft;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_82_InfoBar_Content;
                    xamlMember.Setter = set_82_InfoBar_Content;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsOpen", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_83_InfoBar_IsOpen;
                    xamlMember.Setter = set_83_InfoBar_IsOpen;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsClosable", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_84_InfoBar_IsClosable;
                    xamlMember.Setter = set_84_InfoBar_IsClosable;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_85_InfoBar_Severity;
                    xamlMember.Setter = set_85_InfoBar_Severity;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Title", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_86_InfoBar_Title;
                    xamlMember.Setter = set_86_InfoBar_Title;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_87_InfoBar_ActionButton;
                    xamlMember.Setter = set_87_InfoBar_ActionButton;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_88_InfoBar_CloseButtonCommand;
                    xamlMember.Setter = set_88_InfoBar_CloseButtonCommand;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_89_InfoBar_CloseButtonCommandParameter;
                    xamlMember.Setter = set_89_InfoBar_CloseButtonCommandParameter;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_90_InfoBar_CloseButtonStyle;
                    xamlMember.Setter = set_90_InfoBar_CloseButtonStyle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_91_InfoBar_ContentTemplate;
                    xamlMember.Setter = set_91_InfoBar_ContentTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_92_InfoBar_IconSource;
                    xamlMember.Setter = set_92_InfoBar_IconSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsIconVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_93_InfoBar_IsIconVisible;
                    xamlMember.Setter = set_93_InfoBar_IsIconVisible;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Message", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_94_InfoBar_Message;
                    xamlMember.Setter = set_94_InfoBar_Message;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_95_InfoBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Expander.Header":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_96_Expander_Header;
                    xamlMember.Setter = set_96_Expander_Header;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ExpandDirection", "Microsoft.UI.Xaml.Controls.ExpandDirection");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_97_Expander_ExpandDirection;
                    xamlMember.Setter = set_97_Expander_ExpandDirection;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_98_Expander_HeaderTemplate;
                    xamlMember.Setter = set_98_Expander_HeaderTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeaderTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_99_Expander_HeaderTemplateSelector;
                    xamlMember.Setter = set_99_Expander_HeaderTemplateSelector;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_100_Expander_IsExpanded;
                    xamlMember.Setter = set_100_Expander_IsExpanded;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                    xamlMember.Getter = get_101_Expander_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.Header":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_102_NumberBox_Header;
                    xamlMember.Setter = set_102_NumberBox_Header;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.Minimum":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_103_NumberBox_Minimum;
                    xamlMember.Setter = set_103_NumberBox_Minimum;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.Maximum":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_104_NumberBox_Maximum;
                    xamlMember.Setter = set_104_NumberBox_Maximum;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.Value":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_105_NumberBox_Value;
                    xamlMember.Setter = set_105_NumberBox_Value;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.SmallChange":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SmallChange", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_106_NumberBox_SmallChange;
                    xamlMember.Setter = set_106_NumberBox_SmallChange;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.SpinButtonPlacementMode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SpinButtonPlacementMode", "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_107_NumberBox_SpinButtonPlacementMode;
                    xamlMember.Setter = set_107_NumberBox_SpinButtonPlacementMode;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.AcceptsExpression":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "AcceptsExpression", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_108_NumberBox_AcceptsExpression;
                    xamlMember.Setter = set_108_NumberBox_AcceptsExpression;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.Description":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Description", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_109_NumberBox_Description;
                    xamlMember.Setter = set_109_NumberBox_Description;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.HeaderTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_110_NumberBox_HeaderTemplate;
                    xamlMember.Setter = set_110_NumberBox_HeaderTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.IsWrapEnabled":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsWrapEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_111_NumberBox_IsWrapEnabled;
                    xamlMember.Setter = set_111_NumberBox_IsWrapEnabled;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.LargeChange":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "LargeChange", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_112_NumberBox_LargeChange;
                    xamlMember.Setter = set_112_NumberBox_LargeChange;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.NumberFormatter":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "NumberFormatter", "Windows.Globalization.NumberFormatting.INumberFormatter2");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_113_NumberBox_NumberFormatter;
                    xamlMember.Setter = set_113_NumberBox_NumberFormatter;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.PlaceholderText":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PlaceholderText", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_114_NumberBox_PlaceholderText;
                    xamlMember.Setter = set_114_NumberBox_PlaceholderText;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.PreventKeyboardDisplayOnProgrammaticFocus":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PreventKeyboardDisplayOnProgrammaticFocus", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_115_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    xamlMember.Setter = set_115_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionFlyout":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectionFlyout", "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_116_NumberBox_SelectionFlyout;
                    xamlMember.Setter = set_116_NumberBox_SelectionFlyout;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionHighlightColor":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectionHighlightColor", "Microsoft.UI.Xaml.Media.SolidColorBrush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_117_NumberBox_SelectionHighlightColor;
                    xamlMember.Setter = set_117_NumberBox_SelectionHighlightColor;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.Text":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Text", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_118_NumberBox_Text;
                    xamlMember.Setter = set_118_NumberBox_Text;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.TextReadingOrder":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TextReadingOrder", "Microsoft.UI.Xaml.TextReadingOrder");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_119_NumberBox_TextReadingOrder;
                    xamlMember.Setter = set_119_NumberBox_TextReadingOrder;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.NumberBox.ValidationMode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ValidationMode", "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_120_NumberBox_ValidationMode;
                    xamlMember.Setter = set_120_NumberBox_ValidationMode;
                }
                break;

            case "TORBETEC.App.Views.ChatBubbleTemplateSelector.User":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.ChatBubbleTemplateSelector");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "User", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.Getter = get_121_ChatBubbleTemplateSelector_User;
                    xamlMember.Setter = set_121_ChatBubbleTemplateSelector_User;
                }
                break;

            case "TORBETEC.App.Views.ChatBubbleTemplateSelector.Assistant":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.ChatBubbleTemplateSelector");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Assistant", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.Getter = get_122_ChatBubbleTemplateSelector_Assistant;
                    xamlMember.Setter = set_122_ChatBubbleTemplateSelector_Assistant;
                }
                break;

            case "TORBETEC.App.Views.HeroPanel.PanelContent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.HeroPanel");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "PanelContent", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_123_HeroPanel_PanelContent;
                    xamlMember.Setter = set_123_HeroPanel_PanelContent;
                }
                break;

            case "TORBETEC.App.Views.HeroPanel.Label":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.HeroPanel");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Label", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_124_HeroPanel_Label;
                    xamlMember.Setter = set_124_HeroPanel_Label;
                }
                break;

            case "TORBETEC.App.Views.HeroPanel.Trailing":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.HeroPanel");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Trailing", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_125_HeroPanel_Trailing;
                    xamlMember.Setter = set_125_HeroPanel_Trailing;
                }
                break;

            case "TORBETEC.App.Views.EmptyState.Action":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.EmptyState");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Action", "Microsoft.UI.Xaml.Controls.Button");
                    xamlMember.Getter = get_126_EmptyState_Action;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemTemplate", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_127_ItemsRepeater_ItemTemplate;
                    xamlMember.Setter = set_127_ItemsRepeater_ItemTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_128_ItemsRepeater_ItemsSource;
                    xamlMember.Setter = set_128_ItemsRepeater_ItemsSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Layout":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Layout", "Microsoft.UI.Xaml.Controls.Layout");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_129_ItemsRepeater_Layout;
                    xamlMember.Setter = set_129_ItemsRepeater_Layout;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Background":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Background", "Microsoft.UI.Xaml.Media.Brush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_130_ItemsRepeater_Background;
                    xamlMember.Setter = set_130_ItemsRepeater_Background;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.HorizontalCacheLength":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HorizontalCacheLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_131_ItemsRepeater_HorizontalCacheLength;
                    xamlMember.Setter = set_131_ItemsRepeater_HorizontalCacheLength;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTransitionProvider":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemTransitionProvider", "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_132_ItemsRepeater_ItemTransitionProvider;
                    xamlMember.Setter = set_132_ItemsRepeater_ItemTransitionProvider;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSourceView":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemsSourceView", "Microsoft.UI.Xaml.Controls.ItemsSourceView");
                    xamlMember.Getter = get_133_ItemsRepeater_ItemsSourceView;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeater.VerticalCacheLength":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "VerticalCacheLength", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_134_ItemsRepeater_VerticalCacheLength;
                    xamlMember.Setter = set_134_ItemsRepeater_VerticalCacheLength;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.StackLayout.Orientation":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.StackLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_135_StackLayout_Orientation;
                    xamlMember.Setter = set_135_StackLayout_Orientation;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.StackLayout.Spacing":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.StackLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Spacing", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_136_StackLayout_Spacing;
                    xamlMember.Setter = set_136_StackLayout_Spacing;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.Layout.IndexBasedLayoutOrientation":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IndexBasedLayoutOrientation", "Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation");
                    xamlMember.Getter = get_137_Layout_IndexBasedLayoutOrientation;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "TORBETEC.App.Views.DataPage.CurrentSectionTag":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.DataPage");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CurrentSectionTag", "String");
                    xamlMember.Getter = get_138_DataPage_CurrentSectionTag;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.Plot":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Plot", "ScottPlot.Plot");
                    xamlMember.Getter = get_139_WinUIPlot_Plot;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.Multiplot":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Multiplot", "ScottPlot.IMultiplot");
                    xamlMember.Getter = get_140_WinUIPlot_Multiplot;
                    xamlMember.Setter = set_140_WinUIPlot_Multiplot;
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.GRContext":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "GRContext", "SkiaSharp.GRContext");
                    xamlMember.Getter = get_141_WinUIPlot_GRContext;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.Menu":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Menu", "ScottPlot.IPlotMenu");
                    xamlMember.Getter = get_142_WinUIPlot_Menu;
                    xamlMember.Setter = set_142_WinUIPlot_Menu;
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.UserInputProcessor":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "UserInputProcessor", "ScottPlot.Interactivity.UserInputProcessor");
                    xamlMember.Getter = get_143_WinUIPlot_UserInputProcessor;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.AppWindow":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "AppWindow", "Microsoft.UI.Xaml.Window");
                    xamlMember.Getter = get_144_WinUIPlot_AppWindow;
                    xamlMember.Setter = set_144_WinUIPlot_AppWindow;
                }
                break;

            case "ScottPlot.WinUI.WinUIPlot.DisplayScale":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("ScottPlot.WinUI.WinUIPlot");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "DisplayScale", "Single");
                    xamlMember.Getter = get_145_WinUIPlot_DisplayScale;
                    xamlMember.Setter = set_145_WinUIPlot_DisplayScale;
                }
                break;

            case "TORBETEC.App.Views.Metric.Label":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.Metric");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Label", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_146_Metric_Label;
                    xamlMember.Setter = set_146_Metric_Label;
                }
                break;

            case "TORBETEC.App.Views.Metric.Value":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.Metric");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Value", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_147_Metric_Value;
                    xamlMember.Setter = set_147_Metric_Value;
                }
                break;

            case "TORBETEC.App.Views.Metric.Accent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.Metric");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Accent", "Microsoft.UI.Xaml.Media.Brush");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_148_Metric_Accent;
                    xamlMember.Setter = set_148_Metric_Accent;
                }
                break;

            case "TORBETEC.App.Views.Metric.Divider":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.Metric");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Divider", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_149_Metric_Divider;
                    xamlMember.Setter = set_149_Metric_Divider;
                }
                break;

            case "TORBETEC.App.Views.Metric.Compact":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.Metric");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Compact", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_150_Metric_Compact;
                    xamlMember.Setter = set_150_Metric_Compact;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.SelectionMode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectionMode", "Microsoft.UI.Xaml.Controls.TreeViewSelectionMode");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_151_TreeView_SelectionMode;
                    xamlMember.Setter = set_151_TreeView_SelectionMode;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.CanDragItems":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CanDragItems", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_152_TreeView_CanDragItems;
                    xamlMember.Setter = set_152_TreeView_CanDragItems;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.CanReorderItems":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CanReorderItems", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_153_TreeView_CanReorderItems;
                    xamlMember.Setter = set_153_TreeView_CanReorderItems;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerStyle":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemContainerStyle", "Microsoft.UI.Xaml.Style");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_154_TreeView_ItemContainerStyle;
                    xamlMember.Setter = set_154_TreeView_ItemContainerStyle;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerStyleSelector":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_155_TreeView_ItemContainerStyleSelector;
                    xamlMember.Setter = set_155_TreeView_ItemContainerStyleSelector;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerTransitions":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemContainerTransitions", "Microsoft.UI.Xaml.Media.Animation.TransitionCollection");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_156_TreeView_ItemContainerTransitions;
                    xamlMember.Setter = set_156_TreeView_ItemContainerTransitions;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.ItemTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_157_TreeView_ItemTemplate;
                    xamlMember.Setter = set_157_TreeView_ItemTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.ItemTemplateSelector":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_158_TreeView_ItemTemplateSelector;
                    xamlMember.Setter = set_158_TreeView_ItemTemplateSelector;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.ItemsSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_159_TreeView_ItemsSource;
                    xamlMember.Setter = set_159_TreeView_ItemsSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.RootNodes":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "RootNodes", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_160_TreeView_RootNodes;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_161_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_162_TreeViewNode_Content;
                    xamlMember.Setter = set_162_TreeViewNode_Content;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_163_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_164_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_165_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_165_TreeViewNode_HasUnrealizedChildren;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_166_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_166_TreeViewNode_IsExpanded;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_167_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedItem":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_168_TreeView_SelectedItem;
                    xamlMember.Setter = set_168_TreeView_SelectedItem;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedItems":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedItems", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.Getter = get_169_TreeView_SelectedItems;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedNode":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedNode", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_170_TreeView_SelectedNode;
                    xamlMember.Setter = set_170_TreeView_SelectedNode;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedNodes":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedNodes", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_171_TreeView_SelectedNodes;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsActive", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_172_ProgressRing_IsActive;
                    xamlMember.Setter = set_172_ProgressRing_IsActive;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "IsIndeterminate", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_173_ProgressRing_IsIndeterminate;
                    xamlMember.Setter = set_173_ProgressRing_IsIndeterminate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Maximum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_174_ProgressRing_Maximum;
                    xamlMember.Setter = set_174_ProgressRing_Maximum;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Minimum", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_175_ProgressRing_Minimum;
                    xamlMember.Setter = set_175_ProgressRing_Minimum;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                    xamlMember.Getter = get_176_ProgressRing_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Value", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_177_ProgressRing_Value;
                    xamlMember.Setter = set_177_ProgressRing_Value;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost.ScrollViewer":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ScrollViewer", "Microsoft.UI.Xaml.Controls.ScrollViewer");
                    xamlMember.Getter = get_178_ItemsRepeaterScrollHost_ScrollViewer;
                    xamlMember.Setter = set_178_ItemsRepeaterScrollHost_ScrollViewer;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost.CurrentAnchor":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "CurrentAnchor", "Microsoft.UI.Xaml.UIElement");
                    xamlMember.Getter = get_179_ItemsRepeaterScrollHost_CurrentAnchor;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost.HorizontalAnchorRatio":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HorizontalAnchorRatio", "Double");
                    xamlMember.Getter = get_180_ItemsRepeaterScrollHost_HorizontalAnchorRatio;
                    xamlMember.Setter = set_180_ItemsRepeaterScrollHost_HorizontalAnchorRatio;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost.VerticalAnchorRatio":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeaterScrollHost");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "VerticalAnchorRatio", "Double");
                    xamlMember.Getter = get_181_ItemsRepeaterScrollHost_VerticalAnchorRatio;
                    xamlMember.Setter = set_181_ItemsRepeaterScrollHost_VerticalAnchorRatio;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemWidth":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MinItemWidth", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_182_UniformGridLayout_MinItemWidth;
                    xamlMember.Setter = set_182_UniformGridLayout_MinItemWidth;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemHeight":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MinItemHeight", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_183_UniformGridLayout_MinItemHeight;
                    xamlMember.Setter = set_183_UniformGridLayout_MinItemHeight;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinRowSpacing":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MinRowSpacing", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_184_UniformGridLayout_MinRowSpacing;
                    xamlMember.Setter = set_184_UniformGridLayout_MinRowSpacing;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinColumnSpacing":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MinColumnSpacing", "Double");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_185_UniformGridLayout_MinColumnSpacing;
                    xamlMember.Setter = set_185_UniformGridLayout_MinColumnSpacing;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsStretch":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemsStretch", "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_186_UniformGridLayout_ItemsStretch;
                    xamlMember.Setter = set_186_UniformGridLayout_ItemsStretch;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsJustification":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemsJustification", "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_187_UniformGridLayout_ItemsJustification;
                    xamlMember.Setter = set_187_UniformGridLayout_ItemsJustification;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MaximumRowsOrColumns":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MaximumRowsOrColumns", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_188_UniformGridLayout_MaximumRowsOrColumns;
                    xamlMember.Setter = set_188_UniformGridLayout_MaximumRowsOrColumns;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.UniformGridLayout.Orientation":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_189_UniformGridLayout_Orientation;
                    xamlMember.Setter = set_189_UniformGridLayout_Orientation;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.Items":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Items", "System.Collections.Generic.IList`1<Object>");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_190_RadioButtons_Items;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.MaxColumns":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "MaxColumns", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_191_RadioButtons_MaxColumns;
                    xamlMember.Setter = set_191_RadioButtons_MaxColumns;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.ItemTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemTemplate", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_192_RadioButtons_ItemTemplate;
                    xamlMember.Setter = set_192_RadioButtons_ItemTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.Header":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_193_RadioButtons_Header;
                    xamlMember.Setter = set_193_RadioButtons_Header;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.HeaderTemplate":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_194_RadioButtons_HeaderTemplate;
                    xamlMember.Setter = set_194_RadioButtons_HeaderTemplate;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.ItemsSource":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "ItemsSource", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_195_RadioButtons_ItemsSource;
                    xamlMember.Setter = set_195_RadioButtons_ItemsSource;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.SelectedIndex":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedIndex", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_196_RadioButtons_SelectedIndex;
                    xamlMember.Setter = set_196_RadioButtons_SelectedIndex;
                }
                break;

            case "Microsoft.UI.Xaml.Controls.RadioButtons.SelectedItem":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "SelectedItem", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_197_RadioButtons_SelectedItem;
                    xamlMember.Setter = set_197_RadioButtons_SelectedItem;
                }
                break;

            case "TORBETEC.App.Views.SftExampleDialog.Result":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.SftExampleDialog");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Result", "TORBETEC.Core.Sft.SftExample");
                    xamlMember.Getter = get_198_SftExampleDialog_Result;
                    xamlMember.SetIsReadOnly();
                }
                break;

            case "TORBETEC.App.Views.WindowCaption.Caption":
                {
                    _ = (global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlUserType)GetXamlTypeByName("TORBETEC.App.Views.WindowCaption");
                    xamlMember = new global::TORBETEC.App.TORBETEC_App_XamlTypeInfo.XamlMember(this, "Caption", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_199_WindowCaption_Caption;
                    xamlMember.Setter = set_199_WindowCaption_Caption;
                }
                break;
            }
            return xamlMember;
        }
    }
}
