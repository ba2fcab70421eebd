/*
 * Binds one controller item, a Group or an ECG, to a level, setting flags, a delay, a colour fade
 * time and a colour value, and exposes each as a property that raises change notifications.
 * Assigning Item subscribes to that item's PropertyChanged and seeds the colour from it.
 * ItemPropertyChanged then keeps the colour state in step with the item, and Dispose removes the
 * subscription. The step is written out as an EffectStepProp struct or byte array for device
 * parameters, or as an XML element. InitWithXml and InitWithOldXml read XML back, and both resolve
 * the item from the device's Groups or ECGs before reading any attribute that depends on it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dalie64.DcaApp.Effects
{
    public class EffectStep : ViewModelBase, IPersistent
    {
        private ControllerItem  mItem;
        /// <summary>
        /// Holds the level on the enum's own numeric scale; Value converts it to and from a 0–255
        /// byte, and IntegerValue exposes the raw number.
        /// </summary>
        private Scenes.ItemValueEnum   mInitialValue;
        /// <summary>
        /// Created once in the constructor and never replaced: the ColorValue setter and the item
        /// handlers copy into this object, so anything holding a reference to it keeps seeing
        /// current data.
        /// </summary>
        private ColorPicker.Base.ColorValue mColoredValue;
        private Scenes.SettingFlags    mSettingFlag;
        private Scenes.TimeSpanEnum    mDelay;
        private Templates.ColourFadeIn mColorFadeTime;

        public EffectStep() {
            mColoredValue = new ColorPicker.Base.ColorValue();
        }

        public ControllerItem Item
        {
            get { return mItem; }
            // Runs only on a real change, so assigning the same item twice neither resubscribes
            // nor re-seeds the colour.
            set {
                if (mItem != value) {
                    if (mItem != null) {
                        // The old item is unsubscribed first; otherwise its later changes would
                        // still reach this step through ItemPropertyChanged.
                        mItem.PropertyChanged -= ItemPropertyChanged;
                    }
                    mItem = value;
                    if (mItem != null) {
                        if (IsColorItem) {
                            // A colour item overwrites the step's colour with the item's
                            // InitColor, so any colour set before the item was assigned is lost.
                            if (mItem is Group) (mItem as Group).InitColor.CopyTo(mColoredValue);
                            else if (mItem is ECG) (mItem as ECG).InitColor.CopyTo(mColoredValue);
                            NotifyPropertyChanged("ColorValue");
                        } else {
                            // A non-colour item keeps the colour object but marks it None; ToXml
                            // then writes no colour attributes.
                            mColoredValue.CurrentType = ColorPicker.Base.ColorValueType.None;
                        }
                        mItem.PropertyChanged += ItemPropertyChanged;
                    }
                    NotifyPropertyChanged("Item");
                    NotifyPropertyChanged("ItemName");
                    NotifyPropertyChanged("ItemIndex");
                    NotifyPropertyChanged("ItemType");
                }
            }
        }

        public int ItemIndex
        {
            get {
                if (mItem != null) return mItem.Index;
                // With no item, the index is the unassigned address rather than a group or ECG
                // index; ToXml writes itemindex only when this is zero or more.
                return DevECG.UNASSIGNED_ADDR;
            }
        }

        public Type ItemType
        {
            get {
                if (mItem != null) return mItem.GetType();
                return null;
            }
        }

        public string ItemName
        {
            get {
                if (mItem != null) return mItem.DisplayName;
                return string.Empty;
            }
        }

        public bool IsColorItem
        {
            get {
                if (mItem != null) {
                    // A group counts as a colour item only while it holds a colour ECG; any other
                    // item is treated as an ECG and asked whether it is a colour LED.
                    if (mItem is Group) return (mItem as Group).HasColorECG;
                    else return (mItem as ECG).IsColorLed;
                }
                return false;
            }
        }

        public Templates.ColourFadeIn ColorFadeTime
        {
            get { return mColorFadeTime; }
            set {
                mColorFadeTime = value;
                NotifyPropertyChanged("ColorFadeTime");
            }
        }

        public ColorPicker.Base.ColorValue ColorValue
        {
            get { return mColoredValue; }
            set {
                // A null value leaves the current colour untouched but still raises the
                // notification.
                if (value != null) value.CopyTo(mColoredValue);
                NotifyPropertyChanged("ColorValue");
            }
        }

        public Scenes.TimeSpanEnum Delay
        {
            get { return mDelay; }
            set {
                if (mDelay != value) {
                    mDelay = value;
                    NotifyPropertyChanged("Delay");
                }
            }
        }

        public Scenes.ItemValueEnum ItemValue
        {
            get { return mInitialValue; }
            set {
                if (value != mInitialValue) {
                    mInitialValue = value;
                    NotifyPropertyChanged("ItemValue");
                    NotifyPropertyChanged("Value");
                }
            }
        }

        public int IntegerValue
        {
            get { return (int)mInitialValue; }
            // Sets the level without raising notifications, unlike ItemValue and Value.
            set { mInitialValue = (Scenes.ItemValueEnum)value; }
        }

        public Scenes.SettingFlags SettingFlag
        {
            get { return mSettingFlag; }
            set {
                if (value != mSettingFlag) {
                    mSettingFlag = value;
                    NotifyPropertyChanged("SettingFlag");
                }
            }
        }

        public byte Value
        {
            // Scales the stored level by 2.55 and rounds, for example 40 becomes 102.
            get { return (byte)Math.Round(((int)mInitialValue * 2.55f)); }
            set {
                // Inverse of the getter: 255 maps to 100 and 128 maps to 50 (12800 / 255 ≈ 50.2),
                // so a round trip can move the byte by one step.
                mInitialValue = (Scenes.ItemValueEnum)((byte)Math.Round(value * 100.0f / 255));
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("ItemValue");
            }
        }

        /// <summary>
        /// Converts an EffectStep to ETSParameter Output by property serialization
        /// </summary>
        /// <returns>serializable struct EffectStepProp</returns>
        public virtual ETSParameters.EffectStepProp ToProperty()
        {
            // Uses effect index 0.
            return ToProperty(0);
        }

        public virtual ETSParameters.EffectStepProp ToProperty(int theEffectIndex)
        {
            // Each field is narrowed to a byte. Groups keep their index, and other items are
            // shifted by 16 so they share one index space, for example ECG 3 becomes 19.
            return new ETSParameters.EffectStepProp() {
                Index     = (byte)theEffectIndex,
                ItemIndex = (byte)(ItemIndex + ((mItem is Group) ? 0 : 16)),
                InitialVal= Value,
                ColorVal  = Utils.ColorToProperty(ColorValue),
                Flags     = (byte)SettingFlag,
                Delay     = (byte)mDelay,
                FadeTime  = (byte)ColorFadeTime
            };
        }

        /// <summary>
        /// Converts the EffectStep to an array of bytes, to be used as ETSParameter output.
        /// </summary>
        /// <returns>Returns a byte array containing EffectStepvalue to be sent in the KNX ETS</returns>
        public virtual byte[] ToPropertyBytes()
        {
            // Packs the same struct that ToProperty builds; the parameterless form again uses
            // effect index 0.
            return Utils.ToByteArray(ToProperty());
        }
        public virtual byte[] ToPropertyBytes(int theEffectIndex)
        {
            return Utils.ToByteArray(ToProperty(theEffectIndex));
        }

        /// <summary>
        /// Serializes to XML to save
        /// </summary>
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The element is named after the runtime type, and both loaders return early unless
            // the name matches their own runtime type name.
            XmlElement  element = doc.CreateElement(GetType().Name);
            XmlAttribute attr;
            if (ItemType != null) {
                attr = doc.CreateAttribute("itemtype");
                // Stores the full type name so InitWithXml can resolve it with Type.GetType.
                attr.Value = Item.GetType().FullName;
                element.Attributes.Append(attr);
            }
            if (ItemIndex >= 0) {
                attr = doc.CreateAttribute("itemindex");
                attr.Value = ItemIndex.ToString();
                element.Attributes.Append(attr);
            }
            attr = doc.CreateAttribute("value");
            // The level is stored as its raw enum number, not as the 0–255 byte.
            attr.Value = IntegerValue.ToString();
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("setting");
            attr.Value = ((int)SettingFlag).ToString();
            element.Attributes.Append(attr);
          
            // Colour is written only for real colour types (None excluded, ColorXY and above), and
            // the colour data goes out as the value's CSV string.
            if (mColoredValue.CurrentType != ColorPicker.Base.ColorValueType.None &&
                mColoredValue.CurrentType >= ColorPicker.Base.ColorValueType.ColorXY) {
                attr = doc.CreateAttribute("color-type");
                attr.Value = Convert.ToString((int)mColoredValue.CurrentType);
                element.Attributes.Append(attr);
                attr = doc.CreateAttribute("color");
                attr.Value = mColoredValue.ToCsvString();
                element.Attributes.Append(attr);
            }
            attr = doc.CreateAttribute("fadetime");
            // Fade time and delay are written as integers; InitWithXml parses them back with
            // Enum.TryParse, which accepts numeric strings.
            attr.Value = ((int)ColorFadeTime).ToString();
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("delay");
            attr.Value = ((int)mDelay).ToString();
            element.Attributes.Append(attr);

            return element;
        }

        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Defaults to Group, so an element without itemtype is read as a group index.
            Type theType = typeof(Group);
            int theIndex = -1;
            if (element == null || element.Name != GetType().Name) return;
            XmlAttribute attr = element.Attributes["itemtype"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value)) {
                try {
                    // Type.GetType is told to throw when it cannot resolve the name. The catch
                    // then falls back on the name's suffix, so an unresolvable name that ends in
                    // "ECG" still yields an ECG.
                    theType = Type.GetType(attr.Value, true);
                } catch {
                    theType = attr.Value.EndsWith("ECG") ? typeof(ECG) : typeof(Group);
                }
            }
            attr = element.Attributes["itemindex"];
            int indexValue;
            if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out indexValue)) theIndex = indexValue;
            // An index at or above the group or ECG maximum leaves Item unchanged rather than
            // failing.
            if (theIndex >= 0 && theType != null) {
                if (theType == typeof(Group) && theIndex < Group.MAX_GROUP_COUNT)
                    Item = theDevice.Groups[theIndex];
                else if (theType == typeof(ECG) && theIndex < DevECG.MAX_ECG_COUNT)
                    Item = theDevice.ECGs[theIndex];
            }
            // Level, flags and colour are read only once an item is resolved, because the colour
            // default depends on the item.
            if (mItem != null) {
                attr = element.Attributes["value"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out indexValue))
                    ItemValue = (Scenes.ItemValueEnum)((byte)indexValue);
                attr = element.Attributes["setting"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out indexValue))
                    SettingFlag = (Scenes.SettingFlags)indexValue;
                attr = element.Attributes["color-type"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out indexValue)) {
                    // The colour type is set before the CSV parts are parsed, so FromStrings reads
                    // them under that type. A colour-type with no color attribute changes only the
                    // type.
                    mColoredValue.CurrentType = (ColorPicker.Base.ColorValueType)indexValue;
                    attr = element.Attributes["color"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value)) {
                        mColoredValue.FromStrings(attr.Value.Split(';'));
                    }
                } else if (IsColorItem) {
                    // No stored colour type on a colour item falls back to the item's default
                    // type; the colour values themselves are not changed here.
                    mColoredValue.CurrentType = (mItem as IColorItem).DefaultColorType;
                }
            }
            attr = element.Attributes["fadetime"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value)) {
                Templates.ColourFadeIn theValue;
                // Parsing is case-sensitive and accepts either a member name or a number; a failed
                // parse keeps the current fade time.
                if (Enum.TryParse<Templates.ColourFadeIn>(attr.Value, false, out theValue)) ColorFadeTime = theValue;
            }
            attr = element.Attributes["delay"];
            // Falls back to the "time" attribute when "delay" is missing or empty.
            if (attr == null || string.IsNullOrEmpty(attr.Value)) attr = element.Attributes["time"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value)) {
                Scenes.TimeSpanEnum theValue;
                // Assigns the field directly, so no Delay notification is raised.
                if (Enum.TryParse<Scenes.TimeSpanEnum>(attr.Value, false, out theValue)) mDelay = theValue;
            }
        }

        public virtual void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Starts as null, so an item is bound only when itemtype ends in "ECG" or "Group".
            Type theType = null;
            int theIndex = -1;
            if (element == null || element.Name != GetType().Name) return;
            XmlAttribute attr = element.Attributes["itemtype"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value)) {
                if (attr.Value.EndsWith("ECG"))
                    theType = typeof(ECG);
                else if (attr.Value.EndsWith("Group"))
                    theType = typeof(Group);
                else if (attr.Value.EndsWith("Delay")) {
                    attr = element.Attributes["time"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value)) {
                        Scenes.TimeSpanEnum theValue;
                        if (Enum.TryParse<Scenes.TimeSpanEnum>(attr.Value, false, out theValue)) mDelay = theValue;
                    }
                    return;
                }
            }
            attr = element.Attributes["itemindex"];
            int indexValue;
            if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out indexValue)) theIndex = indexValue;
            if (theIndex >= 0 && theType != null) {
                if (theType == typeof(Group) && theIndex < Group.MAX_GROUP_COUNT)
                    Item = theDevice.Groups[theIndex];
                else if (theType == typeof(ECG) && theIndex < DevECG.MAX_ECG_COUNT)
                    Item = theDevice.ECGs[theIndex];
            }
            // This layout carries only the level; flags, colour and fade time keep their current
            // values.
            if (mItem != null) {
                attr = element.Attributes["value"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out indexValue))
                    ItemValue = (Scenes.ItemValueEnum)((byte)indexValue);
            }
        }

        void ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores events from any item other than the current one, and runs the work through
            // UIAction.DoInvoke.
            if (sender == mItem) {
                UIAction.DoInvoke(() => {
                    if (e.PropertyName == "HasColorECG") {
                        var theGroup = mItem as Group;
                        // A group that gains a colour ECG copies its InitColor into the step;
                        // losing it marks the step colourless.
                        if (theGroup != null && theGroup.HasColorECG) {
                            theGroup.InitColor.CopyTo(ColorValue);
                            NotifyPropertyChanged("ColorValue");
                            NotifyPropertyChanged("IsColorItem");
                        } else {
                            mColoredValue.CurrentType = ColorPicker.Base.ColorValueType.None;
                            NotifyPropertyChanged("ColorValue");
                            NotifyPropertyChanged("IsColorItem");
                        }
                    } else if (e.PropertyName == "DefaultColorType" || e.PropertyName == "InitColor") {
                        IColorItem item = mItem as IColorItem;
                        ColorPicker.Base.ColorValueType oldType = mColoredValue.CurrentType;
                        // The step's colour type follows the item's default type, and NoColor is
                        // stored as None.
                        mColoredValue.CurrentType = item.DefaultColorType;
                        if (mColoredValue.CurrentType == ColorPicker.Base.ColorValueType.NoColor) {
                            mColoredValue.CurrentType = ColorPicker.Base.ColorValueType.None;
                            // The flags are cleared only when the step moves from a real colour
                            // (ColorXY or above, not None) to no colour.
                            if (oldType >= ColorPicker.Base.ColorValueType.ColorXY && oldType != ColorPicker.Base.ColorValueType.None) {
                                SettingFlag = Scenes.SettingFlags.None;
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }
                        // Going the other way, from no colour to a real colour default, the step
                        // takes the item's InitColor so it does not keep stale colour values.
                        if (oldType == ColorPicker.Base.ColorValueType.NoColor || oldType == ColorPicker.Base.ColorValueType.None) {
                            if (item.DefaultColorType >= ColorPicker.Base.ColorValueType.ColorXY && item.DefaultColorType != ColorPicker.Base.ColorValueType.None) {
                                item.InitColor.CopyTo(ColorValue);
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }
                        NotifyPropertyChanged("ColorValue");
                    } else if (e.PropertyName == "DisplayName") {
                        // Each name-related change is passed on as ItemName, because that property
                        // reads the item's DisplayName.
                        NotifyPropertyChanged("ItemName");
                    } else if (e.PropertyName == "Name") {
                        NotifyPropertyChanged("ItemName");
                    } else if (e.PropertyName == "Description") {
                        NotifyPropertyChanged("ItemName");
                    }
                });
            }            
        }
        public override void Dispose()
        {
            if (mItem != null) {
                // Removes the handler so the item's event no longer refers to this step, then
                // clears the field before the base class is disposed.
                mItem.PropertyChanged -= ItemPropertyChanged;
                mItem = null;
            }
            base.Dispose();
        }
    }
}
