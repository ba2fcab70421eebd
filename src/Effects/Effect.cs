/*
 * Holds one effect of a device as an ordered, observable list of EffectStep objects plus a mode
 * byte whose lowest bit marks it repeatable, and tracks whether it has unsaved changes. Any change
 * to the step list or the mode raises IsDirty, which also sets the device's HasDirtyEffect flag
 * and asks WPF to re-query command states. IsActive and CanExecute come from comparing this
 * instance with the device's ActiveEffect. ToProperty packs only the mode for the device. ToXml
 * and InitWithXml persist the mode, dirty state and steps, while InitWithOldXml reads the older
 * attribute layout and leaves the effect dirty.
 */
using Dalie64.Localization;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace Dalie64.DcaApp.Effects
{
    public class Effect : ControllerItem
    {
        /// <summary>
        /// Owning device; IsDirty and CanExecute dereference it, so they need a device, while
        /// IsActive alone checks it for null.
        /// </summary>
        private DeviceWrapper mDevice;
        /// <summary>
        /// Mode byte for the device; bit 0x01 is the repeat flag exposed through IsRepeatable, and
        /// Mode sets or reads the whole byte.
        /// </summary>
        private byte mMode;
        private bool mIsDirty;


        //======================================================================
        //
        public Effect(DeviceWrapper theDevice, int index)
            : base(index)
        {
            Steps = new ObservableCollectionEx<EffectStep>();
            mDevice = theDevice;

            // Subscribing here means every later step edit, including the Clear and Add calls made
            // while loading XML, marks the effect dirty.
            Steps.CollectionChanged += Items_CollectionChanged;
            mIsDirty = false;
            mMode = 0;
        }

        //======================================================================
        //
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // NewItems.Count equal to Steps.Count means the list was empty before this add,
                // e.g. adding one step to an empty list gives 1 == 1, so ShowHasItems is re-raised
                // only on the empty-to-filled transition.
                if (e.NewItems.Count == Steps.Count)
                {
                    NotifyPropertyChanged("ShowHasItems");
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Only the removal that empties the list changes ShowHasItems.
                if (Steps.Count == 0)
                {
                    NotifyPropertyChanged("ShowHasItems");
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                NotifyPropertyChanged("ShowHasItems");
            }

            // Reached for every action, including Move and Replace, so any change to the steps
            // makes the effect dirty.
            IsDirty = true;
        }

        //======================================================================
        //
        public override string Name
        {
            // Built from the localized format and the zero-based Index, so index 0 reads as
            // "Effect 1" with the fallback format; the setter only passes the value to the base
            // class.
            get { return string.Format(XmlLangDictionary.Get("EFFECT_NAME_FORMAT", "Effect {0}"), Index + 1 ); }
            set { base.Name = value; }
        }

        //======================================================================
        //
        public ObservableCollection<EffectStep> Steps { get; private set; }

        //======================================================================
        //
        public override string DisplayName
        {
            get
            {
                // The description is appended only while the effect is not the active one, e.g.
                // "Effect 2 (Intro)" when inactive and plain "Effect 2" when active.
                bool bDispDesc = !string.IsNullOrEmpty(Description) && !IsActive;
                return Name + ( bDispDesc ? " (" + Description + ")" : "" );
            }
        }

        //======================================================================
        //
        public bool IsActive
        {
            // Active means this very instance is the device's ActiveEffect; the reference
            // comparison keeps any other Effect object from counting.
            get { return mDevice != null && ReferenceEquals(this,mDevice.ActiveEffect); }

            // The assigned value is not stored; assigning any value just re-raises the properties
            // that depend on the device's ActiveEffect.
            set
            {
                NotifyPropertyChanged("IsActive");
                NotifyPropertyChanged("DisplayName");
                NotifyPropertyChanged("IsDirty");
                NotifyPropertyChanged("IsRepeatable");
            }
        }

        //======================================================================
        //
        public bool IsDirty
        {
            get { return mIsDirty; }
            set   
            {
                // Only a real change notifies; setting the flag to false leaves the device's
                // HasDirtyEffect untouched, since it is only set to true here.
                if (mIsDirty != value)
                {
                    mIsDirty = value;
                    if (mIsDirty)
                    {
                        mDevice.HasDirtyEffect = true;
                    }

                    NotifyPropertyChanged("IsDirty");
                    NotifyPropertyChanged("CanExecute");
                    // Makes WPF re-evaluate command states, because CanExecute depends on the
                    // dirty flag.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        //======================================================================
        //
        public Visibility ShowHasItems
        {
            get { return (Steps.Count > 0) ? Visibility.Visible : Visibility.Hidden; }
        }

        //======================================================================
        //
        public bool CanExecute
        {
            // Runnable only when this is the active effect, it has at least one step and it has no
            // unsaved changes.
            get { return ReferenceEquals(mDevice.ActiveEffect, this) && (Steps.Count > 0) && mIsDirty == false; }
        }

        //======================================================================
        //
        public bool IsRepeatable
        {
            get { return ((mMode & 0x01) == 0x01); }
            set
            {
                if (IsRepeatable != value)
                {
                    // Sets or clears bit 0x01 and keeps the other bits, e.g. mode 0x04 becomes
                    // 0x05 when enabled and returns to 0x04 when disabled.
                    mMode = (byte)(value ? (mMode | 0x01) : (mMode & ~0x01));
                    IsDirty = true;
                    NotifyPropertyChanged("IsRepeatable");
                }
            }
        }

        //======================================================================
        //
        public byte Mode
        {
            get { return mMode; }
            set
            {
                if (mMode != value)
                {
                    // Replaces the whole byte, so the repeat bit follows the new value; that is
                    // why IsRepeatable is notified.
                    mMode = value;
                    IsDirty = true;
                    NotifyPropertyChanged("IsRepeatable");
                }
            }
        }

        //======================================================================
        //
        public virtual ETSParameters.EffectModeProp ToProperty()
        {
            ETSParameters.EffectModeProp result = new ETSParameters.EffectModeProp();
            // Only the mode is packed; the steps are not part of this property.
            result.Mode = mMode;

            return result;
        }

        //======================================================================
        //
        public virtual byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray( ToProperty() );
        }
        
        //======================================================================
        //
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement elem = base.ToXml(theDevice, doc);

            // Dirty state and mode are stored as attributes, and each step follows as a child
            // element from EffectStep.ToXml in list order.
            XmlAttribute attr = doc.CreateAttribute("isDirty");
            attr.Value = IsDirty.ToString();

            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("mode");
            attr.Value = Mode.ToString();
            elem.Attributes.Append(attr);
           
            // explizites Einfügen der Steps
            foreach (EffectStep aStep in Steps)
            {
                elem.AppendChild( aStep.ToXml(theDevice, doc) );
            }
            return elem;
        }

        //======================================================================
        //
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            byte aByte;
            bool aBool = false;

            // explizites Laden der Steps
            base.InitWithXml(theDevice, element);

            // A missing or unparsable mode keeps the current one; assigning Mode can set IsDirty,
            // which the end of this method overrides.
            XmlAttribute attr = element.Attributes["mode"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (byte.TryParse(attr.Value, out aByte))
                {
                    Mode = aByte;
                }
            }

            UIAction.DoInvoke(() =>
            {
                // Existing steps are dropped; only child elements named EffectStep are read, and a
                // step whose Item did not resolve is discarded.
                Steps.Clear();

                foreach (XmlElement subElem in element.ChildNodes)
                {
                    if (subElem.Name == typeof(EffectStep).Name)
                    {
                        EffectStep aStep = new EffectStep();
                        aStep.InitWithXml(theDevice, subElem);

                        if (aStep.Item != null)
                        {
                            Steps.Add(aStep);
                        }
                    }
                }
            });

            // The stored dirty flag is honoured only when at least one step is present; otherwise,
            // or when the attribute is missing or unparsable, the effect ends clean, overriding
            // the dirty marks set by Mode and the step list while loading.
            attr = element.Attributes["isDirty"];
            if (Steps.Count > 0 && attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (bool.TryParse(attr.Value, out aBool))
                {
                    IsDirty = aBool;
                    return;
                }
            }

            IsDirty = false;
        }

        //======================================================================
        //
        internal void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            byte aByte;
            bool aBool = false;

            base.InitWithXml(theDevice, element);

            // The older layout stores the repeat flag separately; a mode attribute read next
            // replaces the whole byte, including that bit.
            XmlAttribute attr = element.Attributes["isRepeating"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (bool.TryParse(attr.Value, out aBool))
                {
                    IsRepeatable = aBool;
                }
            }

            attr = element.Attributes["mode"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (byte.TryParse(attr.Value, out aByte))
                {
                    Mode = aByte;
                }
            }

            UIAction.DoInvoke(() =>
            {
                Steps.Clear();

                foreach (XmlElement subElem in element.ChildNodes)
                {
                    if (subElem.Name == typeof(EffectStep).Name)
                    {
                        EffectStep aStep = new EffectStep();
                        aStep.InitWithOldXml(theDevice, subElem);

                        // A step without a resolved Item is not kept, but its delay is carried
                        // onto the previously kept step; such a step at the start of the list is
                        // dropped entirely.
                        if (aStep.Item != null)
                        {
                            Steps.Add(aStep);
                        }
                        else if (Steps.Count > 0)
                        {
                            Steps[Steps.Count - 1].Delay = aStep.Delay;
                        }
                    }
                }
            });

            // Data read from the older layout always ends marked dirty, whatever flag it stored.
            IsDirty = true;
        }

        public override string ToString()
        {
            // Returns the same localized name as Name, without the description that DisplayName
            // may add.
            return Name;
        }
    }
}
