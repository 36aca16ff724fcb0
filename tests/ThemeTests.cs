/*
 * Loads the theme embedded in the Windows assembly and checks that it is a ResourceDictionary. It
 * must hold the two styles looked up by key, each aimed at its expected control type.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TorriVel.Imager.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void ThemeHoldsTheStylesThePagesLookUp()
        {
            XNamespace presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            using (var stream = typeof(TorriVel.Imager.Windows.OperationFeedback).Assembly.GetManifestResourceStream("TorriVel.Imager.Theme.xaml"))
            {
                XElement theme = XDocument.Load(stream).Root;
                Assert.Equal(presentation + "ResourceDictionary", theme.Name);
                // Keys come from the x:Key attribute in the XAML namespace, and a duplicate key
                // would make ToDictionary throw.
                var styles = theme.Elements(presentation + "Style").ToDictionary(style => (string)style.Attribute(xaml + "Key"), style => (string)style.Attribute("TargetType"));
                Assert.Equal("RadioButton", styles["GraphicsSegment"]);
                Assert.Equal("ListBoxItem", styles["ProcessorSuggestionItem"]);
            }
        }
    }
}
