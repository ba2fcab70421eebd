/*
 * Binds one scene entry to a device item, either a Group or an ECG, with a brightness level,
 * setting flags and, for colour-capable items, a colour value. Assigning Item subscribes to the
 * item's PropertyChanged, so colour capability, colour defaults and name changes on the item reach
 * this entry through ItemPropertyChanged; Dispose removes that subscription. The level is kept as
 * an ItemValueEnum percentage and scaled to a 0..255 byte for the device property built by
 * ToProperty. ToXml and InitWithXml persist the item by type name and index with value, flags and
 * colour, while InitWithOldXml reads only item and value.
 */
using ColorPicker.Base;
using System;
using System.ComponentModel;
using System.Xml;

namespace Dalie64.DcaApp.Scenes
{
    public class SceneItem : ViewModelBase, IPersistent
    {
        /// <summary>
        /// Referenced item; its PropertyChanged is subscribed while it is assigned.
        /// </summary>
        private ControllerItem mItem;
        private ItemValueEnum mInitialValue;
        /// <summary>
        /// Created once and never reassigned; every colour update targets this instance through
        /// CopyTo or its properties, so bindings keep one object.
        /// </summary>
        private ColorValue mColoredValue;
        private SettingFlags mSettingFlag;


        //======================================================================
        //
        public SceneItem()
        {
            mColoredValue = new ColorValue();
        }

        //======================================================================
        //
        public ControllerItem Item 
        {
            get { return mItem; }
            set
            {
                // Unsubscribing from the previous item before switching keeps a replaced item from
                // driving this entry.
                if (mItem != value)
                {
                    if (mItem != null)
                    {
                        mItem.PropertyChanged -= ItemPropertyChanged;
                    }

                    mItem = value;
                    
                    if (mItem != null)
                    {
                        // A colour-capable item seeds this entry with the item's InitColor;
                        // otherwise the colour type becomes None, which also keeps colour
                        // attributes out of ToXml.
                        if (IsColorItem)
                        {
                            if (mItem is Group)
                            {
                                ((Group)mItem).InitColor.CopyTo(mColoredValue);
                            }
                            else if (mItem is ECG)
                            {
                                ((ECG)mItem).InitColor.CopyTo(mColoredValue);
                            }

                            NotifyPropertyChanged("ColorValue");
                        }
                        else
                        {
                            mColoredValue.CurrentType = ColorValueType.None;
                        }

                        // Subscription comes last, after the colour has been seeded from the new
                        // item.
                        mItem.PropertyChanged += ItemPropertyChanged;
                    }

                    NotifyPropertyChanged("Item");
                    NotifyPropertyChanged("ItemName");
                    NotifyPropertyChanged("ItemIndex");
                    NotifyPropertyChanged("ItemType");
                }
            }
        }

        //======================================================================
        //
        public int ItemIndex
        {
            // Without an item this returns DevECG.UNASSIGNED_ADDR; ToXml writes the index only
            // when it is non-negative.
            get { return (mItem != null) ? mItem.Index : DevECG.UNASSIGNED_ADDR; }
        }

        //======================================================================
        //
        public Type ItemType
        {
            get { return (mItem != null) ? mItem.GetType() : null; }
        }

        //======================================================================
        //
        public string ItemName
        {
            get { return (mItem != null) ? mItem.DisplayName : string.Empty; }
        }

        //======================================================================
        //
        public bool IsColorItem
        {
            get
            {
                if (mItem != null)
                {
                    // A Group counts as colour-capable when it holds a colour ECG; any other item
                    // is treated as an ECG and asked for IsColorLed.
                    return (mItem is Group)
                        ? ((Group)mItem).HasColorECG
                        : (mItem as ECG).IsColorLed;
                }

                return false;
            }
        }

        //======================================================================
        //
        public ColorValue ColorValue
        {
            get { return mColoredValue; }
            set
            {
                // A null value leaves the colour as it is but still raises the notification;
                // otherwise the held instance stays and receives the new value through CopyTo.
                if (value != null)
                {
                    value.CopyTo(mColoredValue);
                }

                NotifyPropertyChanged("ColorValue");
            }
        }

        //======================================================================
        //
        public ItemValueEnum ItemValue
        {
            get { return mInitialValue; }
            set
            {
                if (value != mInitialValue)
                {
                    mInitialValue = value;

                    NotifyPropertyChanged("ItemValue");
                    NotifyPropertyChanged("Value");
                }
            }
        }

        //======================================================================
        //
        public int IntegerValue
        {
            // Raw percentage used by XML; the setter raises no notifications.
            get { return (int)mInitialValue; }
            set { mInitialValue = (ItemValueEnum)value; }
        }

        //======================================================================
        //
        public SettingFlags SettingFlag
        {
            get { return mSettingFlag; }
            set
            {
                if (value != mSettingFlag)
                {
                    mSettingFlag = value;
                    NotifyPropertyChanged("SettingFlag");
                }
            }
        }

        //======================================================================
        // 0 .. 255
        public byte Value
        {
            // Scales the 0..100 level to a 0..255 byte, e.g. 20 * 2.55 = 51; the setter reverses
            // it, 51 * 100 / 255 = 20.
            get { return (byte)Math.Round(((int)mInitialValue) * 2.55f); }
            set
            {
                mInitialValue = (ItemValueEnum)((byte)Math.Round((value * 100.0f) / 255));

                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("ItemValue");
            }
        }

        //======================================================================
        //
        public virtual ETSParameters.SceneItemValue ToProperty()
        {
            // Uses scene index 0.
            return ToProperty( 0 );
        }
        
        //======================================================================
        //
        public virtual ETSParameters.SceneItemValue ToProperty( int theSceneIndex )
        {
            ETSParameters.SceneItemValue result = new ETSParameters.SceneItemValue();
            result.Index = (byte) theSceneIndex;
            // Groups keep their index while other items are offset by 0x10, e.g. an ECG at index 3
            // becomes 0x13, so the byte tells groups from ECGs.
            result.ItemIndex = (byte)(ItemIndex + ((mItem is Group) ? 0 : 0x10));
            result.InitialVal = Value;
            // The colour is included whatever its current type.
            result.ColorVal = Utils.ColorToProperty( ColorValue );
            result.Flags = (byte)SettingFlag;

            return result;
        }

        //======================================================================
        //
        public virtual byte[] ToPropertyBytes()
        {
            return Utils.ToByteArray( ToProperty( 0 ) );
        }

        //======================================================================
        //
        public virtual byte[] ToPropertyBytes( int theSceneIndex )
        {
            return Utils.ToByteArray( ToProperty( theSceneIndex ) );
        }
        
        //======================================================================
        //
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The element name is the runtime type name, which both readers require to match.
            XmlElement elem = doc.CreateElement(GetType().Name);

            XmlAttribute attr = null;

            if( ItemType != null )
            {
                attr = doc.CreateAttribute("itemtype");
                // Full type name, which InitWithXml resolves with Type.GetType.
                attr.Value = Item.GetType().FullName;

                elem.Attributes.Append(attr);
            }

            if( ItemIndex >= 0 )
            {
                attr = doc.CreateAttribute("itemindex");
                attr.Value = ItemIndex.ToString();

                elem.Attributes.Append(attr);
            }

            attr = doc.CreateAttribute("value");
            attr.Value = IntegerValue.ToString();

            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("setting");
            attr.Value = ((int)SettingFlag).ToString();

            elem.Attributes.Append(attr);

            // Colour attributes are written only for a type other than None that compares at or
            // above ColorXY.
            if( (mColoredValue.CurrentType != ColorValueType.None) && (mColoredValue.CurrentType >= ColorValueType.ColorXY) )
            {
                attr = doc.CreateAttribute("color-type");
                attr.Value = Convert.ToString((int)mColoredValue.CurrentType);

                elem.Attributes.Append(attr);

                attr = doc.CreateAttribute("color");
                attr.Value = mColoredValue.ToCsvString();

                elem.Attributes.Append(attr);
            }

            return elem;
        }

        //======================================================================
        //
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Without an itemtype attribute the entry is read as a Group.
            Type tp = typeof(Group);
            int iItemIndex = -1;

            // An element named for another type is ignored entirely.
            if (element == null || element.Name != GetType().Name)
            {
                return;
            }

            XmlAttribute attr = element.Attributes["itemtype"];

            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                // An unresolved type name yields null, so no item is assigned by this call.
                tp = Type.GetType(attr.Value);
            }

            attr = element.Attributes["itemindex"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                int aIndex;

                if (int.TryParse(attr.Value, out aIndex))
                {
                    iItemIndex = aIndex;
                }
            }

            // Indices are range-checked against the group or ECG maximum; an out-of-range index or
            // an unrecognized type leaves the current Item as it is.
            if (iItemIndex >= 0 && tp != null)
            {
                if (tp == typeof(Group) && iItemIndex < Group.MAX_GROUP_COUNT)
                {
                    Item = theDevice.Groups[iItemIndex];
                }
                else if (tp == typeof(ECG) && iItemIndex < DevECG.MAX_ECG_COUNT)
                {
                    Item = theDevice.ECGs[iItemIndex];
                }
            }

            // Value, flags and colour are read only when an item is present, which may be one
            // assigned before this call.
            if (mItem != null)
            {
                attr = element.Attributes["value"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value))
                {
                    int aInt;

                    if (int.TryParse(attr.Value, out aInt))
                    {
                        // The parsed integer is truncated to a byte before the cast, e.g. 300
                        // becomes 44.
                        ItemValue = (ItemValueEnum)((byte)aInt);
                    }
                }

                attr = element.Attributes["setting"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value))
                {
                    int aInt;

                    if (int.TryParse(attr.Value, out aInt))
                    {
                        SettingFlag = (SettingFlags)aInt;
                    }
                }

                attr = element.Attributes["color-type"];
                int aColorType;
                // A stored colour type overrides the InitColor seeded when Item was assigned;
                // without it a colour item falls back to the item's DefaultColorType through
                // IColorItem.
                if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out aColorType))
                {
                    mColoredValue.CurrentType = (ColorValueType)aColorType;

                    attr = element.Attributes["color"];
                    if (attr != null && !string.IsNullOrEmpty(attr.Value))
                    {
                        mColoredValue.FromStrings(attr.Value.Split(new char[] { ';' }));
                    }
                }
                else
                {
                    if (IsColorItem)
                    {
                        mColoredValue.CurrentType = ((IColorItem)mItem).DefaultColorType;
                    }
                }
            }
        }

        //======================================================================
        //
        public virtual void InitWithOldXml(DeviceWrapper theDevice, XmlElement element)
        {
            Type tp = null;
            int iItemIndex = -1;

            if (element == null || element.Name != GetType().Name)
            {
                return;
            }

            int ecgIndex;

            XmlAttribute attr = element.Attributes["itemtype"];

            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                // The older layout is matched by type-name suffix; an unknown suffix stops
                // loading, and a missing itemtype leaves no type, so no item is assigned.
                if (attr.Value.EndsWith("ECG"))
                {
                    tp = typeof(ECG);
                }
                else if (attr.Value.EndsWith("Group"))
                {
                    tp = typeof(Group);
                }
                else
                {
                    return;
                }
            }

            attr = element.Attributes["itemindex"];
            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (int.TryParse(attr.Value, out ecgIndex))
                {
                    iItemIndex = ecgIndex;
                }
            }

            if (iItemIndex >= 0 && tp != null)
            {
                if (tp == typeof(Group) && iItemIndex < Group.MAX_GROUP_COUNT)
                {
                    Item = theDevice.Groups[iItemIndex];
                }
                else if (tp == typeof(ECG) && iItemIndex < DevECG.MAX_ECG_COUNT)
                {
                    Item = theDevice.ECGs[iItemIndex];
                }
            }

            // Only the level is read from the older layout; flags and colour keep their current
            // values.
            if (mItem != null)
            {
                attr = element.Attributes["value"];
                if (attr != null && !string.IsNullOrEmpty(attr.Value))
                {
                    int aInt;

                    if (int.TryParse(attr.Value, out aInt))
                    {
                        ItemValue = (ItemValueEnum)((byte)aInt);
                    }
                }
            }
        }

        //======================================================================
        //
        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from anything but the current item are ignored, and the handling runs through
            // UIAction.DoInvoke.
            if (sender == mItem)
            {
                UIAction.DoInvoke(() =>
                {
                    // When a group reports a colour ECG the entry takes its InitColor; in every
                    // other case the colour type is set to None.
                    if (e.PropertyName == "HasColorECG")
                    {
                        Group aGrp = mItem as Group;
                        if (aGrp != null && aGrp.HasColorECG)
                        {
                            aGrp.InitColor.CopyTo(ColorValue);
                            NotifyPropertyChanged("ColorValue");
                            NotifyPropertyChanged("IsColorItem");
                            return;
                        }

                        mColoredValue.CurrentType = ColorValueType.None;
                        NotifyPropertyChanged("ColorValue");
                        NotifyPropertyChanged("IsColorItem");
                        return;
                    }

                    if (e.PropertyName == "DefaultColorType" || e.PropertyName == "InitColor")
                    {
                        IColorItem devColor = mItem as IColorItem;
                        ColorValueType oldType = mColoredValue.CurrentType;
                        ColorValueType defType = devColor.DefaultColorType;

                        // Follows the item's default colour type, storing NoColor as None; losing
                        // colour after having had one also clears SettingFlag.
                        mColoredValue.CurrentType = defType;
                        if (mColoredValue.CurrentType == ColorValueType.NoColor)
                        {
                            mColoredValue.CurrentType = ColorValueType.None;

                            if (oldType >= ColorValueType.ColorXY && oldType != ColorValueType.None)
                            {
                                SettingFlag = SettingFlags.None;
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }

                        // An entry that had no colour and now gets a colour type takes the item's
                        // InitColor as its starting value.
                        if (oldType == ColorValueType.NoColor || oldType == ColorValueType.None)
                        {
                            if (defType >= ColorValueType.ColorXY && defType != ColorValueType.None)
                            {
                                devColor.InitColor.CopyTo(ColorValue);
                                NotifyPropertyChanged("IsColorItem");
                            }
                        }

                        NotifyPropertyChanged("ColorValue");
                        return;
                    }

                    // Name-related changes only refresh ItemName.
                    if (e.PropertyName == "DisplayName" || e.PropertyName == "Name" || e.PropertyName == "Description")
                    {
                        NotifyPropertyChanged("ItemName");
                        return;
                    }
                });
            }
        }

        public override void Dispose()
        {
            if (mItem != null)
            {
                mItem.PropertyChanged -= ItemPropertyChanged;
                // Dropping the reference after unsubscribing means a second Dispose call skips
                // this block.
                mItem = null;
            }

            base.Dispose();
        }
    }
}
