using System;
using System.Xml;
using Dalie64.Localization;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Base for indexed items. Index is zero-based and Number is one-based.
    /// </summary>
    public abstract class ControllerItem : ViewModelBase, IPersistent
    {
        /// <summary>
        ///     Attribute name of the storage for the zero-based index of the member
        /// </summary>
        public static string XML_ATTR_INDEX = "index";

        /// <summary>
        ///     Directory name of the resources
        /// </summary>
        public static string IMAGE_RESOURCE_PATH = "../Images";

        private int mIndex; 
        private string mName;
        private string mDescription;
        private ETSParameters mEtsParameters;

        /// <summary>
        /// This constructor is just used to set the index of this item
        /// </summary>
        /// <param name="index">the zero based index of this ECG</param>
        protected ControllerItem(int index)
        {
            Disposing = false;
            mIndex = index;
            mEtsParameters = new ETSParameters();
            // Changes to ETS parameters are forwarded as property change notifications through
            // this handler.
            mEtsParameters.OnPropertyChanged += EtsParameters_OnPropertyChanged;
        }

        internal bool Disposing { get; set; }

        public ETSParameters ETSParameter
        {
            get
            {
                return mEtsParameters;
            }
        }

        /// <summary>
        ///     Return the zero based index of this ECG
        /// </summary>
        public int Index
        {
            get
            {
                return mIndex;
            }
        }

        /// <summary>
        ///     Number of the group - starts with 1
        /// </summary>
        public virtual int Number
        {
            get
            {
                return Index + 1;
            }
        }

        /// <summary>
        ///     Optional description text of the ECG
        /// </summary>
        public virtual string Description
        {
            get
            {
                // An ETS description parameter, when present, always takes precedence over the
                // local field.
                ParameterInstanceRef refPar = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];
                if (refPar != null)
                {
                    return refPar.Value as string;
                }

                if (!string.IsNullOrEmpty(mDescription))
                {
                    return mDescription;
                }

                return string.Empty;
            }
            set
            {
                // DevECG descriptions cannot be set. The value is ignored and no notification is
                // raised.
                if (this is DevECG)
                {
                    return;
                }

                ParameterInstanceRef refPar = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];
                if (refPar != null)
                {
                    refPar.Value = value;
                }
                else
                {
                    mDescription = value;
                }

                // DisplayName is built from Description, so both must be notified.
                NotifyPropertyChanged("Description");
                NotifyPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        ///     Name of the ECG - may be an empty string
        /// </summary>
        public virtual string Name
        {
            get
            {
                ParameterInstanceRef refPar = mEtsParameters[ETSParameters.NORM_PARAM_NAME];
                // A name parameter with an empty value falls through to the local or default name.
                if (refPar != null && !String.IsNullOrEmpty(refPar.Value as string))
                {
                    return refPar.Value as string;
                }

                if (String.IsNullOrEmpty(mName))
                {
                    // set a default for the group
                    // the name of the scene is set to null by intention (otherwise the DCA crashes when
                    // a scene item is added/updated/removed!)
                    int usrNr = (this is DevECG) ? Index : Number;
                    // The default is stored in mName, so it is built only once per item.
                    mName = String.Format("{0}{1:d2}", 
                                          XmlLangDictionary.Get(GetType().Name.ToUpper(), GetType().Name), 
                                          usrNr);
                }
                return mName;
            }
            set
            {
                ParameterInstanceRef refPar = mEtsParameters[ETSParameters.NORM_PARAM_NAME];
                if (refPar != null)
                {
                    refPar.Value = value;
                }
                else
                {
                    // give some default name according the parent type -> GUI uses this for scenes and groups
                    if (value.StartsWith(ETSParameters.ETS_DCA_PREFIX) || value.StartsWith(ETSParameters.ETS_GROUP_PREFIX))
                    {
                        return;
                    }
                    mName = value;
                }
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        ///     Returns a concatenated representation of the number and the description (for displaying)
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                return Name + (!string.IsNullOrEmpty(Description) ? " (" + Description + ")" : "");
            }
        }
        #region <<<< IPersistent Members >>>>
        /// <summary>
        /// Returns this item as xml node for the backup storage purpos
        /// </summary>
        /// <param name="theDevice">not used here</param>
        /// <param name="doc">document for node allocation</param>
        /// <returns>the xml element representing this item</returns>
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            if (doc == null)
            {
                return null;
            }

            // The element name is the runtime type name. InitWithXml only accepts an element with
            // the same name, so data written by one subclass is not loaded into another.
            var elmt = doc.CreateElement(GetType().Name);

            var attr = doc.CreateAttribute(XML_ATTR_INDEX);
            attr.Value = Index.ToString();
            elmt.Attributes.Append(attr);

            // The description is written only when non-empty. On reading, a missing attribute
            // clears it.
            if (!string.IsNullOrEmpty(Description))
            {
                attr       = doc.CreateAttribute(ETSParameters.NORM_PARAM_DESCRIPTION);
                attr.Value = Description;
                elmt.Attributes.Append(attr);
            }
            return elmt;
        }

        /// <summary>
        /// Init this item with the data taken from the xml element
        /// </summary>
        /// <param name="theDevice">not used here</param>
        /// <param name="element">the xml element storing the necessary data</param>
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            if (element == null || element.Name != GetType().Name)
            {
                return;
            }
            ReadXmlAttributes(theDevice, element);
        }

        internal void ReadXmlAttributes(DeviceWrapper theDevice, XmlElement theElement)
        {
            int index;
            var indexAttr = theElement.Attributes[XML_ATTR_INDEX];
            // The index attribute must be present. An unparsable value keeps the current index.
            if (!String.IsNullOrEmpty(indexAttr.Value) && int.TryParse(indexAttr.Value, out index))
            {
                mIndex = index;
            }

            var attr = theElement.Attributes[ETSParameters.NORM_PARAM_DESCRIPTION];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                // avoid to set a wrong value 
                if (attr.Value.Length > 30)
                {
                    Description = attr.Value.Substring(0, 30);
                }
                else
                {
                    Description = attr.Value;
                }
            }
            else
            {
                // A missing or empty attribute resets the description to empty, not to its
                // previous value.
                Description = string.Empty;
            }
        }
        #endregion <<<< IPersistent Members >>>>

        /// <summary>
        ///     Release all memory which is no longer used
        /// </summary>
        public override void Dispose()
        {
            // Set first, so it is already true while the parameters are being cleared.
            Disposing = true;
            if (ETSParameter != null)
            {
                ETSParameter.Clear();
            }
            base.Dispose();
        }

        protected virtual void EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            // here we got only one property (e.g. Name, Description, Output) - but due to inheritance we may have different getters
            foreach (var prop in ETSParameters.GetAffectedProperties(Utils.ExtractParamName(e.Parameter)))
            {
                NotifyPropertyChanged(prop);
            }
        }

    }
}
