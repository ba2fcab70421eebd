/*
 * Tests for shared helpers: extracting parameter names, mapping fade indexes to device codes,
 * listing colour functions by device subtype, struct to byte conversion, the prefixed Trace
 * wrapper and ObservableCollectionEx, which forwards item changes as collection events.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Dalie64.DcaApp;
using Dalie64.DcaApp.Templates;
using Xunit;

namespace Dalie64Dca.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ExtractParamNameKeepsTheLowerCasedTailAfterTheLastDash()
        {
            // Only the text after the last dash is kept, lower-cased. A name without a dash is
            // lower-cased whole, and null gives an empty string.
            Assert.Equal("colourx_input", "M-0083_A-0123-45-6789_P-CC-ColourX_Input".ExtractParamName());
            Assert.Equal("groupassign", "GroupAssign".ExtractParamName());
            Assert.Equal(string.Empty, ((string)null).ExtractParamName());
        }

        [Fact]
        public void FadeIndexesMapToTheDeviceCodesAndClamp()
        {
            // Indexes 0 to 6 must map to codes and back unchanged. The device codes are not the
            // indexes themselves: index 2 is 0x09.
            for (int i = 0; i <= 6; i++)
            {
                Assert.Equal(i, TplUtils.CEnum2Index(TplUtils.Index2CEnum(i)));
            }
            Assert.Equal((byte)0x09, (byte)TplUtils.Index2CEnum(2));
            // Out-of-range indexes are clamped: 9 gives the longest colour fade and -1 the
            // shortest. The level fade clamps 25 to 20 and -3 to 0.
            Assert.Equal(ColourFadeIn.CFadeIn90, TplUtils.Index2CEnum(9));
            Assert.Equal(ColourFadeIn.CFadeIn1, TplUtils.Index2CEnum(-1));
            Assert.Equal(20, TplUtils.VEnum2Index(TplUtils.Index2VEnum(25)));
            Assert.Equal(0, TplUtils.VEnum2Index(TplUtils.Index2VEnum(-3)));
        }

        [Fact]
        public void ColourFunctionsAreThoseAboveMaxValueAndListedBySubType()
        {
            Assert.False(TplFunc.SetMaxValue.IsColourFunc());
            Assert.True(TplFunc.ColourTemp.IsColourFunc());

            // Only the subtypes flagged give functions, in this order, and each entry is a pair of
            // function and display text.
            IList theList = TplUtils.ToColorFuncList(DevECG.SubTypeFlags.TC | DevECG.SubTypeFlags.RGBW);
            Assert.Equal(2, theList.Count);
            Assert.Equal(TplFunc.ColourTemp, ((KeyValuePair<TplFunc, string>)theList[0]).Key);
            Assert.Equal(TplFunc.ColourRGBW, ((KeyValuePair<TplFunc, string>)theList[1]).Key);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct NamedLevel { public string Name; public byte Level; }

        [Fact]
        public void StructsWithReferenceFieldsConvertToBytes()
        {
            for (int i = 0; i < 3; i++)
            {
                // The string field makes the struct non-blittable, so marshalling must be used.
                // The loop repeats the conversion so that it is shown to work each time. With Pack
                // = 1 the Level byte is last, so it must read 200.
                byte[] theBytes = new NamedLevel { Name = "Lamp", Level = 200 }.ToByteArray();
                Assert.Equal(Marshal.SizeOf(typeof(NamedLevel)), theBytes.Length);
                Assert.Equal(200, theBytes[theBytes.Length - 1]);
            }
        }

        [Fact]
        public void TraceWritesPrefixedLinesOnlyWhenEnabled()
        {
            StringWriter theText = new StringWriter();
            System.Diagnostics.TextWriterTraceListener theListener = new System.Diagnostics.TextWriterTraceListener(theText);
            System.Diagnostics.Trace.Listeners.Add(theListener);
            try
            {
                // Enabled output is "[area] component: caption: formatted text". A disabled
                // instance must write nothing at all.
                new Dalie64.Diagnostics.Trace("Area", "Comp", true).WriteLine("Go", "{0} done", 3);
                new Dalie64.Diagnostics.Trace("Area", "Quiet", false).WriteLine("hidden");
                // The listener is flushed before the text is read. It is removed in finally
                // because Trace.Listeners is global and would otherwise catch output from other
                // tests.
                theListener.Flush();
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(theListener);
            }
            Assert.Contains("[Area] Comp: Go: 3 done", theText.ToString());
            Assert.DoesNotContain("Quiet", theText.ToString());
        }

        private class Item : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public void Touch() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value")); }
        }

        [Fact]
        public void ObservableCollectionExFollowsAnItemReplacedThroughTheIndexer()
        {
            Item theOld = new Item(), theNew = new Item();
            ObservableCollectionEx<Item> theItems = new ObservableCollectionEx<Item> { theOld };
            // The item is replaced through the indexer before the handler is attached, so the
            // replacement itself is not counted.
            theItems[0] = theNew;
            List<NotifyCollectionChangedEventArgs> theEvents = new List<NotifyCollectionChangedEventArgs>();
            theItems.CollectionChanged += (s, e) => theEvents.Add(e);

            // The replaced item's change must raise nothing, and each change of the new item
            // raises one event that carries that item. Two touches give exactly two events.
            theOld.Touch();
            theNew.Touch();
            theNew.Touch();
            Assert.Equal(2, theEvents.Count);
            Assert.All(theEvents, e => Assert.Same(theNew, e.NewItems[0]));
        }
    }
}
