// The host example: it does ETS's part and no more. It builds a stand-in ETS project with one e64 device (its ETS
// parameters named as ChannelManager and ETSParameters parse them) and a stand-in gateway with a few ballasts, shows the
// add-in's MainDialog (DcaAppMain.Start) in a window and calls DcaAppMain.Close when the window closes, which saves
// the configuration into the device's BinaryDatas. It runs on Windows only (WPF).
using System;
using System.Windows;
using Briritor.Dalie64.DcaApp;
using Dalie64.Stubs;
using Knx.Ets.Sdk.Project;

namespace Dalie64.HostExample
{
    public static class Program
    {
        #region Public Methods

        [STAThread]
        public static void Main()
        {
            // ETS is a WPF application and calls the add-in from its running dispatcher: the add-in's view models take
            // Application.Current's dispatcher, its collections the synchronization context current when they are built
            Application theApplication = new Application();
            theApplication.Startup += (theSender, theArgs) =>
            {
                Project theProject = new Project("Host example");
                Device theDevice = CreateDevice();
                Window theWindow = new Window { Title = theProject.Name + " - " + theDevice.Name, Width = 1024, Height = 768 };
                theWindow.Content = DcaAppMain.Instance.Start(theProject, new[] { theDevice }, () => theWindow.Title);
                theWindow.Closed += (theWindowSender, theWindowArgs) => DcaAppMain.Instance.Close();
                theWindow.Show();
            };
            theApplication.Run();
        }

        /// <summary>
        /// The e64 device as ETS hands it over: its ETS parameters and the gateway behind it on the bus.
        /// </summary>
        public static Device CreateDevice()
        {
            Device theDevice = new Device { Name = "e64 KNX-DALI gateway", IndividualAddressString = "1.1.10" };
            theDevice.Product.VisibleDescription = "e64";
            theDevice.Gateway = new GatewayDevice(
                new Ballast { DaliType = 6, LongAddress = 0x12A0F1, MinLevel = 1 },
                new Ballast { DaliType = 6, LongAddress = 0x3B7702, MinLevel = 1 },
                new Ballast { DaliType = 8, Subtype = 0x02, LongAddress = 0x5C1E43, MinLevel = 1, TcMin = 2700, TcMax = 6500 },
                new Ballast { DaliType = 8, Subtype = 0x08, LongAddress = 0x8D4404, MinLevel = 1 },
                new Ballast { DaliType = 1, LongAddress = 0xA06E85, MinLevel = 1 });

            // the first parameter: the number of DALI channels
            AddParameter(theDevice, "DEV-Number_of_DaliChannels", 1);
            // groups 1..16: group 2 colour temperature, group 3 RGBW
            for (int theGroup = 1; theGroup <= 16; theGroup++)
            {
                string thePrefix = "DCA" + theGroup + "-";
                AddParameter(theDevice, thePrefix + "Description", "Group " + theGroup);
                AddColourParameters(theDevice, thePrefix, theGroup == 2 ? 4u : theGroup == 3 ? 6u : 0u);
            }
            // ECGs 1..64: types (DALI device types) as the gateway's ballasts, then LED
            int[] theTypes = { 6, 6, 8, 8, 1 };
            for (int theEcg = 1; theEcg <= 64; theEcg++)
            {
                string thePrefix = "DCE" + theEcg + "-";
                int theType = theEcg <= theTypes.Length ? theTypes[theEcg - 1] : 6;
                AddParameter(theDevice, thePrefix + "Description", "Light " + theEcg);
                AddParameter(theDevice, thePrefix + "ECGType", theType);
                AddParameter(theDevice, thePrefix + "GroupAssign", 32); // Group.GROUP_UNASSIGNED
                AddParameter(theDevice, thePrefix + "EMwithCBat", 0, theType == 1);
                AddColourParameters(theDevice, thePrefix, theEcg == 3 ? 4u : theEcg == 4 ? 6u : 0u);
            }
            // templates 1..16: mode enabled (TplMode.Enabled)
            for (int theTemplate = 1; theTemplate <= 16; theTemplate++)
            {
                AddParameter(theDevice, "PROP-TEMPLATE_MODE." + theTemplate, 1);
            }
            return theDevice;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Colour control type (CCT: 0 none, 4 colour temperature, 6 RGBW) and the initial colour it reads.
        /// </summary>
        private static void AddColourParameters(Device theDevice, string thePrefix, uint theColourControlType)
        {
            bool isColour = theColourControlType != 0;
            AddParameter(theDevice, thePrefix + "CC-ColourControlType", theColourControlType);
            AddParameter(theDevice, thePrefix + "CC-TempValueOn", 4000, isColour);
            AddParameter(theDevice, thePrefix + "CC-ColourRGB", System.Drawing.Color.FromArgb(255, 160, 64), isColour);
            AddParameter(theDevice, thePrefix + "CC-ColourWhite", 128, isColour);
            AddParameter(theDevice, thePrefix + "CC-RGBWInputTypeU", 1, isColour);
        }

        private static void AddParameter(Device theDevice, string theName, object theValue, bool isActive = true)
        {
            // parameter and reference number: the add-in compares ids up to the last '-' (same parameter, other reference)
            int theNumber = theDevice.ParameterInstanceRefs.Count + 1;
            string theUniqueId = "M-00FA_A-0001-01-0000_P-" + theNumber + "_R-" + theNumber;
            theDevice.ParameterInstanceRefs.Add(new ParameterInstanceRef(theUniqueId, theName, theValue, isActive));
        }

        #endregion
    }
}
