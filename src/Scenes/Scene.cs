/*
 * Models one scene of a device: an observable list of SceneItem entries, a colour fade time and a
 * scene number kept in 1..64, with a dirty flag that goes up whenever any of these changes and is
 * passed to the owning DeviceWrapper. Changes to Items flow through Items_CollectionChanged, which
 * raises per-item add and remove events, refreshes ShowHasItems and marks the scene dirty. ToXml
 * and InitWithXml save and restore the scene with its items, while InitWithOldXml reads a layout
 * that stores the fade as a dimmTime attribute. EnumUnitAttribute lets an enum carry a unit
 * string.
 */
using Dalie64.DcaApp.Templates;
using Dalie64.Localization;
using static Dalie64.DcaApp.ETSParameters;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace Dalie64.DcaApp.Scenes
{
    /// <summary>
    /// 
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class EnumUnitAttribute : Attribute
    {
        /// <summary>
        /// Unit text attached to the enum; it can be set only through the constructor.
        /// </summary>
        public string Unit { get; private set; }

        /// <summary>
        /// The constructor is internal, so only code in this assembly can apply the attribute, and
        /// AttributeUsage limits it to enum declarations.
        /// </summary>
        internal EnumUnitAttribute(string theUnit)
        {
            this.Unit = theUnit;
        }
    }

    /// <summary>
    /// 
    /// </summary>
    public class Scene : ControllerItem
    {
        /// <summary>
        /// Owning device; IsActive and CanExecute read it, and HasDirtyScene is set on it when this
        /// scene becomes dirty.
        /// </summary>
        private DeviceWrapper mDevice;
        private ColourFadeIn mColorFadeTime;
        /// <summary>
        /// Stored as a byte; the KnxSceneNumber setter keeps it in 1..64.
        /// </summary>
        private byte mKnxSceneNumber;

        private bool mIsDirty;

        public delegate void ItemAddedHandler(Scene theScene, SceneItem theItem);
        public delegate void ItemRemovedHandler(Scene theScene, SceneItem theItem);

        /// <summary>
        /// Raised once for each item in a Remove change of Items; OnItemAdded is raised likewise
        /// for each item in an Add change.
        /// </summary>
        public event ItemRemovedHandler OnItemRemoved;
        public event ItemAddedHandler OnItemAdded;

        /// <summary>
        /// 
        /// </summary>
        public Scene(DeviceWrapper theDevice, int index) : base (index)
        {
            // Items must exist before the handler is attached, and mIsDirty is cleared last so
            // construction leaves a clean scene.
            Items = new ObservableCollectionEx<SceneItem>();
            mDevice = theDevice;
            // The default scene number is one above the zero-based index, e.g. index 0 gives scene
            // 1.
            mKnxSceneNumber = (byte)(index + 1);
            Items.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Items_CollectionChanged);
            mIsDirty = false;
        }

        #region Event Handling
        /// <summary>
        /// 
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (SceneItem theItem in e.NewItems)
                {
                    if (OnItemAdded != null)
                        OnItemAdded(this, theItem);
                }
                // NewItems covering the whole list means the list was empty before this add, the
                // only time ShowHasItems can switch from Hidden to Visible; e.g. adding one item
                // to an empty list gives 1 == 1.
                if (e.NewItems.Count == Items.Count)
                {
                    NotifyPropertyChanged("ShowHasItems");
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (SceneItem theItem in e.OldItems)
                {
                    if (OnItemRemoved != null)
                        OnItemRemoved(this, theItem);
                }
                // Only an emptied list switches ShowHasItems back to Hidden.
                if (Items.Count == 0)
                {
                    NotifyPropertyChanged("ShowHasItems");
                }
            }
            // Any collection change marks the scene dirty, including actions other than Add and
            // Remove, which raise no item events.
            IsDirty = true;
        }
        #endregion

        /// <summary>
        /// 
        /// </summary>
        public override string Name
        {
            get
            {
                // The name ignores any stored base name and is built from a localized format with
                // the one-based index, e.g. index 2 gives Scene 3 with the default format.
                string SceneFormat = XmlLangDictionary.Get("SCENE_NAME_FORMAT", "Scene {0}");
                return string.Format(SceneFormat, (Index + 1)); // Number
            }
            set
            {
                // The setter stores into the base, but the getter above never reads that value
                // back.
                base.Name = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ObservableCollection<SceneItem> Items { get; private set; }


        /// <summary>
        /// 
        /// </summary>
        public ColourFadeIn ColorFadeTime
        { 
            get
            {
                return mColorFadeTime;
            }
            set
            {
                mColorFadeTime = value;
                NotifyPropertyChanged("ColorFadeTime");
                IsDirty = true;
            }
        }

        public override string DisplayName
        {
            get
            {
                // The description is appended only while the scene is not active; e.g. an inactive
                // scene with index 2, number 5 and description Hall shows Scene 3 (5) (Hall).
                bool hasDescription = (!string.IsNullOrEmpty(base.Description) && (!IsActive));
                return Name + " (" + KnxSceneNumber + ")" + (hasDescription ? " (" + base.Description + ")" : "");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool IsActive
        { 
            get
            {
                // A scene is active when the device's ActiveScene is this very instance; with no
                // device it is never active.
                return ((mDevice != null) && (this == mDevice.ActiveScene));
            }
            set
            {
                // The assigned value is ignored; setting the property only raises notifications,
                // so bindings re-read IsActive, DisplayName and IsDirty after the device's active
                // scene changes.
                NotifyPropertyChanged("IsActive");
                NotifyPropertyChanged("DisplayName");
                NotifyPropertyChanged("IsDirty");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return mIsDirty;
            }
            set
            {
                // Work happens only on a real change; setting true also flags the device, but
                // clearing the flag never resets HasDirtyScene.
                if (mIsDirty != value)
                {
                    mIsDirty = value;
                    if (mIsDirty)
                    {
                        mDevice.HasDirtyScene = true;
                    }
                    NotifyPropertyChanged("IsDirty");
                    NotifyPropertyChanged("CanExecute");
                    // CanExecute depends on IsDirty, so commands are asked to query their state
                    // again.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public int KnxSceneNumber
        { 
            get
            {
                return mKnxSceneNumber;
            }
            set
            {
                // Values outside 1..64 are silently ignored and the old number is kept.
                if ((value > 0) && (value <= 64))
                {
                    if (value != mKnxSceneNumber)
                    {
                        mKnxSceneNumber = (byte)value;
                        NotifyPropertyChanged("KnxSceneNumber");
                        NotifyPropertyChanged("DisplayName");
                        IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public Visibility ShowHasItems
        {
            get
            {
                return ((Items.Count > 0) ? Visibility.Visible : Visibility.Hidden);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool CanExecute
        {
            get
            {
                // The scene can execute only if it is the device's active scene, holds items and
                // has no unsaved changes.
                return ((mDevice.ActiveScene == this) && (Items.Count > 0) && (IsDirty == false));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool ContainsItem(ControllerItem theItem)
        {
            if(theItem != null)
            {
                // Each entry's Item is compared with Equals; a null argument returns false.
                foreach(SceneItem se in Items)
                {
                    if(theItem.Equals(se.Item))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual SceneAssign ToProperty()
        {
            SceneAssign theProperty = new SceneAssign();
            // The fade time enum is narrowed to a byte for the device property.
            theProperty.FadeTime = (byte)ColorFadeTime;
            return theProperty;
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual byte[] ToPropertyBytes()
        {
            return ToProperty().ToByteArray();
        }

        #region XML Support
        /// <summary>
        /// 
        /// </summary>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement retElem = base.ToXml(theDevice, doc);
            // Writes isDirty, fadeTime as its integer value and knxScene as attributes, then one
            // child element for each item.
            XmlAttribute attr = doc.CreateAttribute("isDirty");
            attr.Value = IsDirty.ToString();
            retElem.Attributes.Append(attr);
            attr = doc.CreateAttribute("fadeTime");
            attr.Value = ((int)ColorFadeTime).ToString();
            retElem.Attributes.Append(attr);
            attr = doc.CreateAttribute("knxScene");
            attr.Value = KnxSceneNumber.ToString();
            retElem.Attributes.Append(attr);

            foreach (SceneItem theItem in Items)
            {
                retElem.AppendChild(theItem.ToXml(theDevice, doc));
            }
            return retElem;
        }

        /// <summary>
        /// 
        /// </summary>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Base fields are restored first; the fadeTime and knxScene setters below mark the
            // scene dirty, and the isDirty step at the end overrides that.
            base.InitWithXml(theDevice, element);
            ColourFadeIn fadeTime;
            int knxScene;
            XmlAttribute attrib = element.Attributes["fadeTime"];
            // The parse is case-sensitive and accepts the integer text that ToXml writes; a
            // missing or unparsable attribute keeps the current fade time.
            if ((attrib != null) && !string.IsNullOrEmpty(attrib.Value) && Enum.TryParse<ColourFadeIn>(attrib.Value, false, out fadeTime))
            {
                ColorFadeTime = fadeTime;
            }
            attrib = element.Attributes["knxScene"];
            if ((attrib != null) && !string.IsNullOrEmpty(attrib.Value) && int.TryParse(attrib.Value, out knxScene))
            {
                // The value goes through the setter, so a stored number outside 1..64 is ignored.
                KnxSceneNumber = knxScene;
            }
            // The item list is rebuilt inside UIAction.DoInvoke: each SceneItem child element is
            // restored, and items whose Item comes back null are dropped.
            UIAction.DoInvoke( delegate () {
                 Items.Clear();
                 foreach (XmlElement elem in element.ChildNodes)
                 {
                     if (elem.Name == typeof(SceneItem).Name)
                     {
                         SceneItem theItem = new SceneItem();
                         theItem.InitWithXml(theDevice, elem);
                         if (theItem.Item != null)
                         {
                             Items.Add(theItem);
                         }
                     }
                 }
             });
            attrib = element.Attributes["isDirty"];
            bool isDirty;
            // This step must follow the item load, because adding items sets IsDirty; a scene with
            // no items, or with no valid isDirty attribute, ends up clean.
            if (Items.Count > 0 && (attrib != null) && !string.IsNullOrEmpty(attrib.Value) && bool.TryParse(attrib.Value, out isDirty))
            {
                IsDirty = isDirty;
            }
            else
            {
                IsDirty = false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        internal void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            base.InitWithXml(theDevice, element); 
            // The scene number comes from the base Number instead of an attribute and is still
            // limited to 1..64 by the setter.
            KnxSceneNumber = this.Number;
            TimeSpanEnum timeSpan;
            XmlAttribute attrib = element.Attributes["dimmTime"];
            if ((attrib != null) && !string.IsNullOrEmpty(attrib.Value) && Enum.TryParse<TimeSpanEnum>(attrib.Value, false, out timeSpan))
            {
                // TimeSpan0 gives CFadeIn1, TimeSpan10 to TimeSpan30 map to CFadeIn10 to
                // CFadeIn30, TimeSpan40 to TimeSpan60 all give CFadeIn60, and any other parsed
                // value gives CFadeIn90; a missing or unparsable dimmTime leaves the fade
                // unchanged.
                switch (timeSpan)
                {
                    case TimeSpanEnum.TimeSpan0: ColorFadeTime = ColourFadeIn.CFadeIn1; break;
                    case TimeSpanEnum.TimeSpan10: ColorFadeTime = ColourFadeIn.CFadeIn10; break;
                    case TimeSpanEnum.TimeSpan20: ColorFadeTime = ColourFadeIn.CFadeIn20; break;
                    case TimeSpanEnum.TimeSpan30: ColorFadeTime = ColourFadeIn.CFadeIn30; break;
                    case TimeSpanEnum.TimeSpan40:
                    case TimeSpanEnum.TimeSpan50:
                    case TimeSpanEnum.TimeSpan60: ColorFadeTime = ColourFadeIn.CFadeIn60; break;
                    default: ColorFadeTime = ColourFadeIn.CFadeIn90; break;
                }
            }

            // Items are read with SceneItem.InitWithOldXml, and unresolved ones are dropped as in
            // InitWithXml.
            UIAction.DoInvoke(delegate () {
                Items.Clear();
                foreach (XmlElement elem in element.ChildNodes)
                {
                    if (elem.Name == typeof(SceneItem).Name)
                    {
                        SceneItem theItem = new SceneItem();
                        theItem.InitWithOldXml(theDevice, elem);
                        if (theItem.Item != null)
                        {
                            Items.Add(theItem);
                        }
                    }
                }
            });
            // A scene read this way is always left dirty, whatever it contains.
            IsDirty = true;
        }
        #endregion

        public override string ToString()
        {
            return Name;
        }
    }
}
