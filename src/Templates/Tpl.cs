/*
 * Models one numbered template. A template is a set of member groups and ECGs plus a list of timed
 * TplCmd commands, and its mode is kept in step with an ETS parameter reference. Membership can be
 * packed into a per-template bitmask byte array and read back from one, where groups come first
 * and ECGs start at byte 2. The template is written to and loaded from XML and CSV. Every property
 * notification except IsDirty, and every change to either collection, marks the template dirty,
 * and a dirty template also sets the device's HasDirtyTemplate.
 */
using ColorPicker.Base;
using Dalie64.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Xml;

namespace Dalie64.DcaApp.Templates {
	public class Tpl : ViewModelBase {
		private DeviceWrapper mDevice;
		private TplMode mMode;
		/// <summary>
		/// When set, this reference receives every later Mode change as its integer Value.
		/// </summary>
		private Knx.Ets.Sdk.Project.ParameterInstanceRef mEtsParamMode;
		private bool mIsDirty;
		private String mDescription;

		public Tpl( DeviceWrapper theDevice, Int32 TheIndex ) {
			mDevice = theDevice;
			mDescription = String.Empty;
			Index = TheIndex;
			Commands = new ObservableCollectionEx<TplCmd>();
			// Both collections share one handler, so any add, remove or clear of commands or
			// members marks the template dirty.
			Commands.CollectionChanged += Notify_CollectionChanged;
			Members = new ObservableCollection<ControllerItem>();
			Members.CollectionChanged += Notify_CollectionChanged;
			mMode = TplMode.Enabled;
			mEtsParamMode = null;
			// Assigned to the field, not the property, so a new template starts clean and raises
			// no notification.
			mIsDirty = false;
		}

		#region Properties

		public Int32 Index { get; private set; }

		public ObservableCollection<TplCmd> Commands { get; private set; }

		public ObservableCollection<ControllerItem> Members { get; private set; }

		public TplMode Mode {
			get { return mMode; }
			set {
				if (value != mMode) {
					mMode = value;
					if (mEtsParamMode != null) {
						// Writes the mode as its numeric enum value, so the ETS project follows
						// changes made here.
						mEtsParamMode.Value = (Int32)mMode;
					}
					NotifyPropertyChanged();
				}
			}
		}

		public Knx.Ets.Sdk.Project.ParameterInstanceRef EtsParamMode {
			get { return mEtsParamMode; }
			set {
				if (value != mEtsParamMode) {
					mEtsParamMode = value;
					if (mEtsParamMode != null) {
						// Attaching a reference reads from it rather than writing to it: the
						// parameter's value wins over the current mode.
						Int32 newMode = Convert.ToInt32( mEtsParamMode.Value );
						if (newMode != (Int32)mMode ) {
							// A numeric string makes Enum.TryParse succeed even for values TplMode
							// does not name. The field is assigned directly, so nothing is written
							// back to the parameter.
							Enum.TryParse( newMode.ToString(), out mMode );
							NotifyPropertyChanged( "Mode" );
						}
					}
				}
			}
		}

		/// <summary>
		/// Computed from the device's ActiveTemplate. The setter ignores its value and only
		/// refreshes bindings that depend on activity, and it calls the base method so the refresh
		/// does not mark the template dirty.
		/// </summary>
		public Boolean IsActive {
			get {
				if (mDevice == null) {
					return false;
				}
				return this == mDevice.ActiveTemplate;
			}
			set {
				base.NotifyPropertyChanged( "IsActive" );
				base.NotifyPropertyChanged( "DisplayName" );
				base.NotifyPropertyChanged( "Mode" );
				base.NotifyPropertyChanged( "IsDirty" );
			}
		}

		public Boolean IsDirty {
			get { return mIsDirty; }
			set {
				if (mIsDirty != value) {
					mIsDirty = value;
					// Setting true also flags the device, but setting false never clears the
					// device's flag.
					if (mIsDirty) mDevice.HasDirtyTemplate = true;
					NotifyPropertyChanged( "IsDirty" );
				}
			}
		}

		public String Name {
			// Shown as one-based: Index 0 gives the localized "Template " text followed by 1.
			get { return XmlLangDictionary.Get( "TEMPLATE", "Template " ) + (Index + 1).ToString(); }
		}

		public virtual String Description {
			get { return mDescription; }
			set {
				if (value != mDescription) {
					mDescription = value;
					NotifyPropertyChanged();
					NotifyPropertyChanged( "DisplayName" );
				}
			}
		}

		public virtual String DisplayName {
			get {
				// The description is shown only for inactive templates. For example, Index 2 with
				// description "Night" shows "Template 3 (Night)" while inactive and "Template 3"
				// while active.
				Boolean hasDescription = !String.IsNullOrEmpty( mDescription ) && !IsActive;
				return Name + (hasDescription ? " (" + mDescription + ")" : "");
			}
		}

		/// <summary>
		/// Bulk 0 addresses the device's Groups and any other value addresses its ECGs. The getter
		/// reports whether that item is a member.
		/// </summary>
		public Boolean? this[Int32 theIndex, Int32 theBulk] {
			get {
				return theBulk == 0
					? Members.Contains( mDevice.Groups[theIndex] )
					: Members.Contains( mDevice.ECGs[theIndex] );
			}
			set {
				// A null value is ignored. Adding skips items that are already members, so Members
				// holds no duplicates when it is filled through here.
				if (value.HasValue) {
					ControllerItem item = (theBulk == 0) ? (ControllerItem)mDevice.Groups[theIndex] : (ControllerItem)mDevice.ECGs[theIndex];
					if (value.Value) {
						if ( !Members.Contains( item ) )
							Members.Add( item );
					}
					else {
						Members.Remove( item );
					}
					// "Item[,]" is the name WPF bindings use for this indexer, so cells bound to
					// it re-read their state.
					NotifyPropertyChanged( "Item[,]" );
					NotifyPropertyChanged( "HasMembers" );
				}
			}
		}

		/// <summary>
		/// A flat index with groups first and ECGs after them: MAX_GROUP_COUNT + 3 addresses ECG 3.
		/// Negative or larger indices read as false, and writes to them are ignored.
		/// </summary>
		public Boolean? this[Int32 theIndex] {
			get {
				if (theIndex >= 0) {
					if (theIndex < Group.MAX_GROUP_COUNT) {
						return this[theIndex, 0];
					}
					if (theIndex < (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT)) {
						return this[theIndex - Group.MAX_GROUP_COUNT, 1];
					}
				}
				return false;
			}
			set {
				if (theIndex >= 0) {
					if (theIndex < Group.MAX_GROUP_COUNT) {
						this[theIndex, 0] = value;
					}
					else {
						if (theIndex < (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT)) {
							this[theIndex - Group.MAX_GROUP_COUNT, 1] = value;
						}
					}
				}
			}
		}

		public Boolean HasMembers {
			get { return Members != null && Members.Count > 0; }
		}

		public Boolean HasCommands {
			get { return Commands != null && Commands.Count > 0; }
		}

		public Visibility ShowHasItems {
			// Hidden rather than Collapsed keeps the element's layout space when there are no
			// commands.
			get { return (Commands.Count > 0) ? Visibility.Visible : Visibility.Hidden; }
		}

		#endregion

		
		/// <summary>
		/// Same add/remove rule as the indexer, but without the Item[,] and HasMembers
		/// notifications. The collection handler still marks the template dirty.
		/// </summary>
		public void SetMember( ControllerItem theItem, Boolean? theState ) {
			if (theItem != null && theState != null) {
				if (theState.Value) {
					if (!Members.Contains( theItem )) {
						Members.Add( theItem );
					}
				}
				else {
					Members.Remove( theItem );
				}
			}
			return;
		}

		public void SetMember( Int32 theIndex, Boolean? theState ) {
			// Indices at or above MAX_GROUP_COUNT are shifted down and used as ECG indices.
			if (theIndex < Group.MAX_GROUP_COUNT) {
				this[theIndex, 0] = theState;
			}
			else {
				this[theIndex - Group.MAX_GROUP_COUNT, 1] = theState;
			}
		}

		/// <summary>
		/// Builds the bitmask sized for the colour-assign property. Each member sets bit (Index
		/// &amp; 7) in byte (Index &gt;&gt; 3), and ECGs are moved two bytes further on. For
		/// example, group 10 sets 0x04 in byte 1 and ECG 10 sets 0x04 in byte 3.
		/// </summary>
		public Byte[] getMemberBytes() {
			Byte[] result = new Byte[DeviceConnection.ByteCount( DeviceConnection.PropertyType.PropertyTypeColourC_Assign )];
			Array.Clear( result, 0, result.Length );
			if (Members.Count > 0) {
				Int32 byteIndex, bitPat;
				foreach (ControllerItem member in Members) {
					Int32 memberIndex = member.Index;
					byteIndex = memberIndex >> 3;
					bitPat = 1 << (memberIndex & 7);
					if (member is ECG) {
						byteIndex += 2;
					}
					result[byteIndex] |= (Byte)bitPat;
				}
			}
			return result;
		}

		public void setMembers( Byte[] TheMembers, Int32 TheIndex ) {
			Members.Clear();
			Int32 byteCount = DeviceConnection.ByteCount( DeviceConnection.PropertyType.PropertyTypeColourC_Assign );
			// TheMembers holds one block per template, back to back, so this template's block
			// starts at TheIndex times the block size.
			Int32 dataStart = (TheIndex * byteCount);
			for (Int32 i = 0; i < byteCount; i++) {
				if (TheMembers[dataStart + i] > 0) {
					// Bytes 0 and 1 hold groups and later bytes hold ECGs, mirroring
					// getMemberBytes.
					Boolean isGroup = (i < 2);
					for (Int32 bit = 0; bit < 8; bit++) {
						Byte bitPat = (Byte)(1 << bit);
						if ((TheMembers[dataStart + i] & bitPat) != 0) {
							if (isGroup) {
								Members.Add( mDevice.Groups[(i * 8) + bit] );
							}
							else {
								Members.Add( mDevice.ECGs[((i - 2) * 8) + bit] );
							}
						}
						// Once the bit pattern exceeds the byte's value, no higher bit can be set.
						// For 0x05, bits 0 and 2 are added and the loop stops at pattern 8.
						if (bitPat > TheMembers[dataStart + i]) {
							break; // for bit
						}
					} // for bit
				}
			} // for i
			return;
		}

		public void SortByFunc() {
			if (Commands.Count > 1) {
				// Unsubscribed while the collection is rebuilt, so the Clear and re-adds neither
				// mark the template dirty nor raise HasCommands notifications.
				Commands.CollectionChanged -= Notify_CollectionChanged;
				List<TplCmd> TempList = new List<TplCmd>();
				foreach (TplCmd cmd in Commands) {
					TempList.Add( cmd );
				}
				// Orders by function, then hour, then minute. List.Sort is not stable, so commands
				// that tie on all three may change their relative order.
				TempList.Sort( delegate ( TplCmd a, TplCmd b )
				{
					if (a.CmdFunc < b.CmdFunc)
						return -1;
					if (a.CmdFunc > b.CmdFunc)
						return 1;
					if (a.CmdHour < b.CmdHour)
						return -1;
					if (a.CmdHour > b.CmdHour)
						return 1;
					if (a.CmdMinute < b.CmdMinute)
						return -1;
					if (a.CmdMinute > b.CmdMinute)
						return 1;
					return 0;
				} );
				Commands.Clear();
				foreach (TplCmd cmd in TempList)
					Commands.Add( cmd );
				Commands.CollectionChanged += Notify_CollectionChanged;
			}
		}

		/// <summary>
		/// Same rebuild as SortByFunc, but the keys are hour, minute and then function.
		/// </summary>
		public void SortByTime() {
			if (Commands.Count > 1) {
				Commands.CollectionChanged -= Notify_CollectionChanged;
				List<TplCmd> TempList = new List<TplCmd>();
				foreach (TplCmd cmd in Commands) {
					TempList.Add( cmd );
				}
				TempList.Sort( delegate ( TplCmd a, TplCmd b )
				{
					if (a.CmdHour < b.CmdHour)
						return -1;
					if (a.CmdHour > b.CmdHour)
						return 1;
					if (a.CmdMinute < b.CmdMinute)
						return -1;
					if (a.CmdMinute > b.CmdMinute)
						return 1;
					if (a.CmdFunc < b.CmdFunc)
						return -1;
					if (a.CmdFunc > b.CmdFunc)
						return 1;
					return 0;
				} );
				Commands.Clear();
				foreach (TplCmd cmd in TempList)
					Commands.Add( cmd );
				Commands.CollectionChanged += Notify_CollectionChanged;
			}
		}

		public virtual System.Xml.XmlElement ToXml( DeviceWrapper theDevice, XmlDocument doc ) {
			// The element is named after the runtime type, so a subclass writes its own element
			// name.
			XmlElement tpl = doc.CreateElement( GetType().Name );
			XmlAttribute attr = doc.CreateAttribute( "index" );
			attr.Value = this.Index.ToString();
			tpl.Attributes.Append( attr );
			attr = doc.CreateAttribute( "mode" );
			attr.Value = this.Mode.ToString();
			tpl.Attributes.Append( attr );
			attr = doc.CreateAttribute( "isDirty" );
			attr.Value = this.IsDirty.ToString();
			tpl.Attributes.Append( attr );
			attr = doc.CreateAttribute( "description" );
			attr.Value = this.Description;
			tpl.Attributes.Append( attr );

			// The Members and Commands elements are always written, even when empty. Each member
			// records its full type name and index, which InitWithXml matches by suffix.
			XmlElement membersElem = doc.CreateElement( "Members" );
			if (this.Members.Count > 0) {
				foreach (ControllerItem item in this.Members) {
					XmlElement elem = doc.CreateElement( "TplItem" );
					attr = doc.CreateAttribute( "itemtype" );
					attr.Value = item.GetType().ToString();
					elem.Attributes.Append( attr );
					attr = doc.CreateAttribute( "itemindex" );
					attr.Value = item.Index.ToString();
					elem.Attributes.Append( attr );
					membersElem.AppendChild( elem );
				} // foreach
			}
			tpl.AppendChild( membersElem );

			XmlElement cmdsElem = doc.CreateElement( "Commands" );
			if (this.Commands.Count > 0) {
				foreach (TplCmd cmd in this.Commands) {
					cmdsElem.AppendChild( cmd.ToXml( theDevice, doc ) );
				} // foreach
			}
			tpl.AppendChild( cmdsElem );
			return tpl;
		}

		public virtual void InitWithXml( DeviceWrapper theDevice, XmlElement element ) {
			try {
				// The device keeps a running total of template commands. This template's current
				// commands are subtracted first, because they are cleared below and each loaded
				// command is counted again.
				Int32 cmdsRemoved = Commands.Count;
				theDevice.UpdateTplCmdCount( -cmdsRemoved, false );
				XmlAttribute attr = element.Attributes["mode"];
				if (attr != null && !string.IsNullOrEmpty( attr.Value )) {
					// Parsed case-insensitively and set through Mode, so an attached ETS parameter
					// is updated too.
					this.Mode = (TplMode)Enum.Parse( typeof( TplMode ), attr.Value, true );
				}
				attr = element.Attributes["description"];
				if (attr != null && !string.IsNullOrEmpty( attr.Value )) {
					this.Description = attr.Value;
				}
				else {
					this.Description = string.Empty;
				}
				UIAction.DoInvoke( delegate
				{
					this.Members.Clear();
					this.Commands.Clear();
					foreach (XmlNode tplProps in element.ChildNodes) {
						if (tplProps.Name.Equals( "Members", StringComparison.InvariantCultureIgnoreCase )) {
							if (tplProps.HasChildNodes) {
								XmlNodeList members = tplProps.SelectNodes( "TplItem" );
								foreach (XmlElement member in members) {
									Int32 index = 0;
									attr = member.Attributes["itemindex"];
									if (attr != null && !string.IsNullOrEmpty( attr.Value )) {
										if (Int32.TryParse( attr.Value, out index ) && index >= 0) {
											attr = member.Attributes["itemtype"];
											if (attr != null && !string.IsNullOrEmpty( attr.Value )) {
												// Type names ending in "Group" within
												// MAX_GROUP_COUNT go to Groups. Other entries are
												// added as ECGs when the index is below
												// MAX_ECG_COUNT.
												if (attr.Value.EndsWith( "Group", StringComparison.CurrentCultureIgnoreCase ) && index < Group.MAX_GROUP_COUNT) {
													this.Members.Add( theDevice.Groups[index] );
												}
												else if (index < DevECG.MAX_ECG_COUNT) {
													this.Members.Add( theDevice.ECGs[index] );
												}
											}
										}
									}
								}
							}
						}
						else if (tplProps.Name.Equals( "Commands", StringComparison.InvariantCultureIgnoreCase )) {
							if (tplProps.HasChildNodes) {
								XmlNodeList commands = tplProps.SelectNodes( "TplCmd" );
								foreach (XmlElement tplCmd in commands) {
									XmlAttribute funcAttr = tplCmd.Attributes["func"];
									// Once the device reports too many template commands, a single
									// message is shown and the rest of this template's commands
									// are skipped.
									if (theDevice.TemplateCountExceeds) {
										Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.ShowMessageBox( XmlLangDictionary.Get( "MSGBOX_TPLCMD_EXCEEDS", "The number of template commands exceeds the maximum." ),
											XmlLangDictionary.Get( "DIALOG_CAPTION_INFO", "Information" ), MessageBoxButton.OK, MessageBoxImage.Asterisk );
										break; // for
									}
									else if (funcAttr != null && !string.IsNullOrEmpty(funcAttr.Value) && Enum.TryParse( funcAttr.Value, true, out TplFunc func )) {
										TplCmd newCmd = new TplCmd( Index, func );
										newCmd.InitWithXml( theDevice, tplCmd );
										this.Commands.Add( newCmd );
										theDevice.UpdateTplCmdCount( 1, false );
									}
								}
							}
						}
					}
				} ); // DoInvoke

				// Loading has already marked the template dirty through its notifications. The
				// saved flag is restored only when the template has commands, and otherwise it is
				// cleared.
				Boolean dirtyFlag = false;
				attr = element.Attributes["isDirty"];
				if ((Commands.Count > 0) && (attr != null) && !string.IsNullOrEmpty(attr.Value)
				    && Boolean.TryParse( attr.Value, out dirtyFlag )) {
					this.IsDirty = dirtyFlag;
				}
				else {
					this.IsDirty = false;
				}
			}
			catch {
			}
		}

		/// <summary>
		/// Writes one line per command with ten columns: template index, function number, four
		/// value columns, fade time, hour, minute and weekdays. This matches the ten columns
		/// AddCsvCommand requires.
		/// </summary>
		internal void ToCsv( TextWriter TheWriter ) {
			StringBuilder line = new StringBuilder();
			foreach (TplCmd cmd in Commands) {
				line.Length = 0;
				line.Append( cmd.TplIndex ).Append( ';' );
				line.Append( (Int32)cmd.CmdFunc ).Append( ';' );
				if (cmd.CmdFunc == TplFunc.ColourTemp) {
					line.Append( cmd.CmdValue.Temperature ).Append( ";0;0;0;" );
				}
				else {
					if (cmd.CmdValue.CurrentType == ColorValueType.ColorXY) {
						// The XY columns are written as X, Y2, Y1, then 0.
						line.Append( cmd.CmdValue.XY.X ).Append( ';' ).Append( cmd.CmdValue.XY.Y2 ).Append( ';' ).Append( cmd.CmdValue.XY.Y1 ).Append( ";0;" );
					}
					else if (cmd.CmdFunc == TplFunc.ColourRGBW) {
						line.Append( cmd.CmdValue.RGBW.R ).Append( ';' ).Append( cmd.CmdValue.RGBW.G ).Append( ';' ).Append( cmd.CmdValue.RGBW.B ).Append( ';' ).Append( cmd.CmdValue.RGBW.W ).Append( ';' );
					}
					else if (cmd.CmdFunc == TplFunc.ColourRGB) {
						line.Append( cmd.CmdValue.RGBW.R ).Append( ';' ).Append( cmd.CmdValue.RGBW.G ).Append( ';' ).Append( cmd.CmdValue.RGBW.B ).Append( ";0;" );
					}
					else if (cmd.CmdFunc == TplFunc.ColourHSV) {
						// For HSV the fourth value column is left empty instead of 0.
						line.Append( cmd.CmdValue.HSV.H ).Append( ';' ).Append( cmd.CmdValue.HSV.S ).Append( ';' ).Append( cmd.CmdValue.HSV.B ).Append( ';' ).Append( ';' );
					}
					else {
						line.Append( cmd.CmdValue.ScaleVal ).Append( ";0;0;0;" );
					}
				}
				// Function numbers below 4 take the VFadeTime, and all others take the CFadeTime.
				if ((Int32)cmd.CmdFunc < 4) {
					line.Append( (Int32)cmd.CmdFadeTime.VFadeTime ).Append( ';' );
				}
				else {
					line.Append( (Int32)cmd.CmdFadeTime.CFadeTime ).Append( ';' );
				}
				// Two-digit padding, so hour 7 is written as "07".
				line.Append( cmd.CmdHour.ToString( "d02" ) ).Append( ';' );
				line.Append( cmd.CmdMinute.ToString( "d02" ) ).Append( ';' );
				line.Append( cmd.getWeekdaysString() );
				TheWriter.WriteLine( line.ToString() );
			}
		}

		internal void AddCsvCommand( String _line ) {
			if (!String.IsNullOrEmpty( _line ))	{
				String[] cols = _line.Split( new[] { ';' } );
				Int32 val;
				// Only function numbers 1 to 6 are accepted, and shorter or malformed lines are
				// dropped. The command takes this template's Index, not column 0.
				if ((cols.Length >= 10 ) && Int32.TryParse( cols[1], out val ) && (val > 0) && (val <= 6)) {
					TplFunc func = (TplFunc)val;
					var newCmd = new TplCmd( Index, func );
					newCmd.InitWithCsv( cols );
					this.Commands.Add( newCmd );
				}
			}
		}

		public override String ToString() {
			return Name;
		}

		protected override void NotifyPropertyChanged( [CallerMemberName] String thePropertyName = "" ) {
			// IsDirty itself is excluded, because otherwise clearing IsDirty would immediately set
			// it back to true.
			if (thePropertyName != "IsDirty") IsDirty = true;
			base.NotifyPropertyChanged( thePropertyName );
		}

		private void Notify_CollectionChanged( Object sender, NotifyCollectionChangedEventArgs e ) {
			if (e.Action == NotifyCollectionChangedAction.Add) {
				// Equality holds when the add took Commands from empty to non-empty; for example,
				// the first command gives 1 == 1. The Reset raised by Clear triggers neither
				// notification.
				if (e.NewItems.Count == Commands.Count) {
					NotifyPropertyChanged( "ShowHasItems" );
					NotifyPropertyChanged( "HasCommands" );
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove) {
				if (Commands.Count == 0) {
					NotifyPropertyChanged( "ShowHasItems" );
					NotifyPropertyChanged( "HasCommands" );
				}
			}
			// Every change to either collection marks the template dirty, whatever the action.
			IsDirty = true;
		}

	} //Class

} //Namespace
