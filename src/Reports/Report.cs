/*
 * Decodes a device test report: a 10-byte header gives counts of lamps, ECGs and converters, their
 * error counts and four failure rates, while individual test results are appended as ReportItem
 * objects through addReportItem. Refresh clears the items and re-reads the header, and the
 * constructor runs it once. Serialize builds a Report XML document with creation date and time and
 * one Test element per item. The nested TestMode enum carries short codes in Description
 * attributes that ReportItem writes to XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Dalie64.DcaApp.Reports
{
    public class Report : ViewModelBase
    {
        /// <summary>
        /// Backing list exposed as Items; HasItems reads its count.
        /// </summary>
        private AsyncObservableCollection<ReportItem> mItems;

        //======================================================================
        //
        public Report( byte[] theData )
        {
            mItems = new AsyncObservableCollection<ReportItem>();
            Refresh( theData );
        }

        //======================================================================
        //
        public ICollection<ReportItem> Items
        {
            get { return mItems; }
        }

        //======================================================================
        //
        public bool HasItems
        {
            get { return mItems.Count > 0; }
        }

        //======================================================================
        //
        public byte LampCount { get; private set; }

        public byte EcgCount { get; private set; }


        public byte ConverterCount { get; private set; }


        public byte LampErrorCount { get; private set; }


        public byte EcgErrorCount { get; private set; }


        public byte ConverterErrorCount { get; private set; }


        public int LampFailRate { get; private set; }


        public int EcgFailRate { get; private set; }


        public int ConverterFailRate { get; private set; }


        public int TotalFailRate { get; private set; }


        //======================================================================
        //
        public void addReportItem(int theIndex, int theEcgIndex, string theEcgName, ref byte[] theData)
        {
            // Entries shorter than 10 bytes are ignored without notice.
            if (theData == null || theData.Length < 10)
            {
                return;
            }

            mItems.Add(new ReportItem(theIndex, theEcgIndex, theEcgName, theData));
            NotifyPropertyChanged("Items");

            // HasItems can only change on the first added item, so it is raised just then.
            if (mItems.Count == 1)
            {
                NotifyPropertyChanged("HasItems");
            }
        }

        //======================================================================
        //
        public void Refresh( byte[] theData)
        {
            // Items are cleared even when the new data is missing or too short; in that case the
            // counts and rates keep their previous values.
            mItems.Clear();

            if (theData != null && theData.Length >= 10)
            {
                // Each count must not exceed DevECG.MAX_ECG_COUNT; a larger byte is replaced by 0
                // rather than capped.
                LampCount        = (byte)((theData[0] >= 0 && theData[0] <= DevECG.MAX_ECG_COUNT) ? theData[0] : 0);
                EcgCount         = (byte)((theData[1] >= 0 && theData[1] <= DevECG.MAX_ECG_COUNT) ? theData[1] : 0);
                ConverterCount   = (byte)((theData[2] >= 0 && theData[2] <= DevECG.MAX_ECG_COUNT) ? theData[2] : 0);
                LampErrorCount   = (byte)((theData[3] >= 0 && theData[3] <= DevECG.MAX_ECG_COUNT) ? theData[3] : 0);
                EcgErrorCount    = (byte)((theData[4] >= 0 && theData[4] <= DevECG.MAX_ECG_COUNT) ? theData[4] : 0);
                ConverterErrorCount = (byte)((theData[5] >= 0 && theData[5] <= DevECG.MAX_ECG_COUNT) ? theData[5] : 0);

                // Rates scale a byte 0..255 to a rounded percentage, e.g. 128 gives 128 * 100 /
                // 255 = 50.2, rounded to 50.
                LampFailRate      = (int)Math.Round(((theData[6] & 0xFF) * 100d) / 255);
                EcgFailRate       = (int)Math.Round(((theData[7] & 0xFF) * 100d) / 255);
                ConverterFailRate = (int)Math.Round(((theData[8] & 0xFF) * 100d) / 255);
                TotalFailRate     = (int)Math.Round(((theData[9] & 0xFF) * 100d) / 255);

                NotifyPropertyChanged("LampCount");
                NotifyPropertyChanged("EcgCount");
                NotifyPropertyChanged("ConverterCount");
                NotifyPropertyChanged("LampErrorCount");
                NotifyPropertyChanged("EcgErrorCount");
                NotifyPropertyChanged("ConverterErrorCount");
                NotifyPropertyChanged("LampFailRate");
                NotifyPropertyChanged("EcgFailRate");
                NotifyPropertyChanged("ConverterFailRate");
                NotifyPropertyChanged("TotalFailRate");
            }

            // Raised in every case because the list was cleared above.
            NotifyPropertyChanged("HasItems");
            NotifyPropertyChanged("Items");
        }

        //======================================================================
        //
        public XmlDocument Serialize()
        {
            DateTime now = DateTime.Now;
            //
            XmlDocument document = new XmlDocument();
            //
            XmlElement rootElement = document.CreateElement("Report");
            // Date and time use the current culture's short date and long time patterns.
            rootElement.SetAttribute("create-date", now.ToShortDateString());
            rootElement.SetAttribute("create-time", now.ToLongTimeString());
            document.AppendChild(rootElement);
            //
            XmlElement testElement = document.CreateElement("TestResults");
            rootElement.AppendChild(testElement);
            //
            foreach (ReportItem anItem in Items)
            {
                // Each item becomes a Test element under TestResults, in list order.
                testElement.AppendChild( anItem.ToXml( document ) );
            }
            //
            return document;
        }

        //======================================================================
        //
        public enum TestMode
        {
            /// <summary>
            /// These codes are what ReportItem.ToXml writes as the mode attribute;
            /// ReportItem.updateData maps raw device codes to these members, with BatteryTest
            /// coming from code 4, not 3.
            /// </summary>
            [Description("?")]
            None = 0,

            [Description("FT")]
            FunctionalTest = 1,

            [Description("DT")]
            DurationTest = 2,

            [Description("BT")]
            BatteryTest = 3,
        }
    }
}
