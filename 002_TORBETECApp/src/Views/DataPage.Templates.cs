using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace TORBETEC.App.Views
{
    public sealed partial class DataPage
    {
        /// <summary>
        /// XamlReader.Load resolves element names only when the root declares these namespaces;
        /// without them the template string fails to parse.
        /// </summary>
        private const string TemplateNamespaces =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        private static DataTemplate LoadTemplate(string body)
        {
            // A malformed body throws here, and each Create method runs this parse again on every
            // call.
            return (DataTemplate)XamlReader.Load("<DataTemplate " + TemplateNamespaces + ">" + body + "</DataTemplate>");
        }

        // Dataset entry: display name and summary.
        private static DataTemplate CreateDatasetItemTemplate()
        {
            return LoadTemplate(
                "<Grid>" +
                "<TextBlock Text=\"{Binding DisplayName}\"/>" +
                "<TextBlock Text=\"{Binding Summary}\"/>" +
                "</Grid>");
        }

        // Tokenizer entry: display name and summary as runs of one text block.
        private static DataTemplate CreateTokenizerItemTemplate()
        {
            return LoadTemplate(
                "<TextBlock>" +
                "<Run Text=\"{Binding DisplayName}\"/>" +
                "<Run Text=\"{Binding Summary}\"/>" +
                "</TextBlock>");
        }

        // Source file preview: size in bytes, file name and preview text.
        private static DataTemplate CreateSourceFilePreviewTemplate()
        {
            // The binding applies no formatting, so Bytes appears as its raw value.
            return LoadTemplate(
                "<Grid>" +
                "<TextBlock Text=\"{Binding Bytes}\"/>" +
                "<TextBlock Text=\"{Binding FileName}\"/>" +
                "<TextBlock Text=\"{Binding Preview}\"/>" +
                "</Grid>");
        }

        // Local text choice: the check box carries the path and follows the selection.
        private static DataTemplate CreateLocalTextChoiceTemplate()
        {
            // OneWay means clicking the box never writes IsSelected back; the check follows the
            // item only when it reports a new IsSelected.
            return LoadTemplate(
                "<CheckBox Tag=\"{Binding Path}\" IsChecked=\"{Binding IsSelected, Mode=OneWay}\">" +
                "<TextBlock>" +
                "<Run Text=\"{Binding Name}\"/>" +
                "<Run Text=\"{Binding Detail}\"/>" +
                "</TextBlock>" +
                "</CheckBox>");
        }

        // Corpus entry: three buttons and two text blocks.
        private static DataTemplate CreateCorpusEntryTemplate()
        {
            return LoadTemplate(
                "<Grid>" +
                "<Button/>" +
                "<Button/>" +
                "<Button/>" +
                "<TextBlock/>" +
                "<TextBlock/>" +
                "</Grid>");
        }
    }
}
