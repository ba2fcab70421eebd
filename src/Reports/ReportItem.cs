/*
 * Holds one test result for one ECG, decoded from a 10-byte record by updateData, plus live
 * converter state from updateState. The record gives the test time, the test type, a flag byte
 * split into separate failure properties, and a result byte read as a percentage for battery tests
 * or as minutes otherwise. updateState splits a status byte into machine-state and flag nibbles
 * and records when it ran, which drives UpdateRecommended. ToXml writes the decoded values as
 * attributes of a Test element.
 */
using Dalie64.Localization;
using System;
using System.Xml;

namespace Dalie64.DcaApp.Reports
{
    public class ReportItem : ViewModelBase
    {
        private Report.TestMode mTestMode;

        /// <summary>
        /// Full year, from the record's year byte plus 2000.
        /// </summary>
        private int mYear;

        private byte mMonth;

        private byte mDay;

        private byte mHour;

        private byte mMinute;

        private byte mSecond;
        private byte mFlags;

        /// <summary>
        /// Time of the last updateState call; UpdateRecommended measures against it.
        /// </summary>
        private DateTime mLastUpdateTime;


        //======================================================================
        //
        private ETSParameters.ConvMachineState mMachineState;
        private ETSParameters.ConvMachineFlags mMachineFlags;

        //======================================================================
        //
        public ReportItem( int theIndex, int theEcgIndex, string theEcgName, byte[] theData)
        {
            Index = theIndex;
            EcgIndex = theEcgIndex;
            EcgName = theEcgName;

            // Starting one minute in the past makes UpdateRecommended true at once, since 60
            // seconds exceed its 30-second limit.
            mLastUpdateTime = DateTime.Now.Subtract(new TimeSpan(0, 1, 0));
            updateData(theData);
        }

        //======================================================================
        //
        public int Index { get; private set; }
        public int EcgIndex  { get; private set; }
        /// <summary>
        /// One-based number for display and XML, e.g. EcgIndex 0 gives 1.
        /// </summary>
        public int EcgNumber { get { return EcgIndex + 1; } }
        public string EcgName { get; private set; }
        public bool FailConverter { get; private set; }
        public bool FailDuration { get; private set; }
        public bool FailBattery { get; private set; }
        public bool FailLamp { get; private set; }
        public bool FailDelay { get; private set; }
        public bool FailTest { get; private set; }

        //======================================================================
        //
        public Report.TestMode Mode     { get; private set; }
        public string          Result   { get; private set; }

        //======================================================================
        //
        public string DateAndTime
        {
            // Year is padded to four digits and the other fields to two, so a month of 3 appears
            // as 03.
            get { return string.Format("{0:d4}-{1:d02}-{2:d02} {3:d02}:{4:d02}:{5:d02}", mYear, mMonth, mDay, mHour, mMinute, mSecond); }

        }

        public string Date
        {
            get { return string.Format("{0:d4}-{1:d02}-{2:d02}", mYear, mMonth, mDay); }
        }

        public string Time
        {
            get { return string.Format("{0:d02}:{1:d02}:{2:d02}", mHour, mMinute, mSecond); }
        }

        public bool IsPendingFT
        {
            // Pending flags sit in the high nibble stored by updateState and are tested by mask,
            // while the running states compare the low nibble exactly.
            get { return (mMachineFlags & ETSParameters.ConvMachineFlags.FT_Pending) != 0; }
        }

        public bool IsRunningFT
        {
            get { return mMachineState == (ETSParameters.ConvMachineState.FT_Running); }
        }

        public bool IsPendingDT
        {
            get { return (mMachineFlags & ETSParameters.ConvMachineFlags.DT_Pending) != 0; }
        }

        public bool IsRunningDT
        {
            get { return mMachineState == (ETSParameters.ConvMachineState.DT_Running); }
        }

        public int MachineState
        {
            get { return (byte)mMachineState; }
        }

        public int EmStatus { get; private set; }
        public int EmMode { get; private set; }
        public int EmFailure { get; private set; }

        public bool UpdateRecommended
        {
            get
            {
                var delta = DateTime.Now.Subtract(mLastUpdateTime);

                // True when more than 30 seconds have passed since the last updateState call.
                return delta.TotalSeconds > 30;
            }
        }


        //======================================================================
        //

        public void updateState( byte[] theData)
        {
            // Precondition: theData holds at least four bytes, as there is no length check here.
            mLastUpdateTime = DateTime.Now;

            // The low nibble is the machine state and the high nibble the flags, e.g. 0x21 gives
            // state 1 and flags 0x20.
            mMachineState = (ETSParameters.ConvMachineState)(theData[0] & 0x0F);
            mMachineFlags = (ETSParameters.ConvMachineFlags)(theData[0] & 0xF0);

            EmStatus = theData[1];
            EmMode = theData[2];
            EmFailure = theData[3];

            NotifyPropertyChanged("MachineState");
            NotifyPropertyChanged("EmStatus");
            NotifyPropertyChanged("EmMode");
            NotifyPropertyChanged("EmFailure");
            NotifyPropertyChanged("IsRunningDT");
            NotifyPropertyChanged("IsPendingDT");
            NotifyPropertyChanged("IsRunningFT");
            NotifyPropertyChanged("IsPendingFT");
        }

        public void updateData( byte[] theData)
        {
            // Result and Mode are reset first, so missing or short data leaves N/A and None while
            // the other fields keep their previous values and nothing is notified.
            Result = XmlLangDictionary.Get("TEXT_REPORT_NA", "N/A");
            Mode = Report.TestMode.None;

            if (theData != null && theData.Length >= 10)
            {
                // Byte layout used below: 0 result, 1 test type, 2 failure flags, 4 to 6 hour,
                // minute and second, 7 day, 8 month, 9 year offset from 2000.
                mYear =  (theData[9] & 0xff) + 2000;

                // Month is capped at 12 and hour at 24, a minute or second above 59 becomes 0, and
                // the day keeps only its low five bits.
                mMonth = (byte)(theData[8] <= 12 ? theData[8] : 12);
                mDay = (byte)(theData[7] & 31);

                mHour = (byte)(theData[4] <= 24 ? theData[4] : 24);
                mMinute = (byte)(theData[5] <= 59 ? theData[5] : 0);
                mSecond = (byte)(theData[6] <= 59 ? theData[6] : 0);

                // Raw type codes 1, 2 and 4 map to the three test modes; any other code leaves
                // Mode None and is decoded by the non-battery branch below.
                if (theData[1] == 1)
                {
                    Mode = Report.TestMode.FunctionalTest;
                }
                else if (theData[1] == 2)
                {
                    Mode = Report.TestMode.DurationTest;
                }
                else if (theData[1] == 4)
                {
                    Mode = Report.TestMode.BatteryTest;
                }

                if (Mode == Report.TestMode.BatteryTest)
                {
                    // A battery test reports no failure flags, only a charge level.
                    FailConverter = false;
                    FailDuration = false;
                    FailBattery = false;
                    FailLamp = false;
                    FailDelay = false;
                    FailTest = false;

                    if ((theData[0] & 0xFF) != 0xFF)
                    {
                        // 0xFF means no value and keeps N/A; otherwise the byte scales on 254,
                        // e.g. 127 gives 127 * 100 / 254 = 50 and "50 %".
                        Result = string.Format("{0:d} %", (int)Math.Round(((theData[0] & 0xFF) * 100.0d) / 254));
                    }
                }
                else
                {
                    byte flags = theData[2];

                    // The low four bits mean the same for every non-battery test.
                    FailConverter = (flags & 0x01) != 0;
                    FailDuration = (flags & 0x02) != 0;
                    FailBattery = (flags & 0x04) != 0;
                    FailLamp = (flags & 0x08) != 0;

                    if (Mode == Report.TestMode.FunctionalTest)
                    {
                        // Functional tests use bits 0x10 and 0x40 for delay and test failure; the
                        // other branch, which also handles Mode None, uses 0x20 and 0x80.
                        FailDelay = (flags & 0x10) != 0;
                        FailTest = (flags & 0x40) != 0;
                    }
                    else
                    {
                        FailDelay = (flags & 0x20) != 0;
                        FailTest = (flags & 0x80) != 0;

                        if ((theData[0] & 0xFF) != 0xFF)
                        {
                            // The result byte counts two-minute units, e.g. 45 gives "90 min";
                            // 0xFF keeps N/A.
                            Result = string.Format("{0:d} min", (theData[0] & 0xFF) * 2);
                        }
                    }
                }

                NotifyPropertyChanged("DateAndTime");
                NotifyPropertyChanged("Result");
                NotifyPropertyChanged("Mode");
                NotifyPropertyChanged("FailConverter");
                NotifyPropertyChanged("FailDuration");
                NotifyPropertyChanged("FailBattery");
                NotifyPropertyChanged("FailLamp");
                NotifyPropertyChanged("FailDelay");
                NotifyPropertyChanged("FailTest");
            }
        }

        //======================================================================
        //
        public XmlElement ToXml(XmlDocument doc)
        {
            // Attributes are written in a fixed order; the ECG is stored by its one-based number
            // and the mode by the Description code of its TestMode member, e.g. "FT".
            XmlElement item = doc.CreateElement("Test");

            XmlAttribute attr = doc.CreateAttribute("index");
            attr.Value = Index.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("date");
            attr.Value = Date;

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("time");
            attr.Value = Time;

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("ecg-index");
            attr.Value = EcgNumber.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("ecg-name");
            attr.Value = EcgName;

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("mode");
            attr.Value = Utils.GetEnumDescription(Mode);

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("result");
            attr.Value = Result;

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("fail-converter");
            attr.Value = FailConverter.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("fail-duration");
            attr.Value = FailDuration.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("fail-battery");
            attr.Value = FailBattery.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("fail-lamp");
            attr.Value = FailLamp.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("fail-delay");
            attr.Value = FailDelay.ToString();

            item.Attributes.Append(attr);

            attr = doc.CreateAttribute("fail-test");
            attr.Value = FailTest.ToString();

            item.Attributes.Append(attr);

            return item;
        }
        }
}
