/*
 * Turns an XML data schema into a relational table model, upgrades a SQL database to match it, and
 * backs the buttons of a small admin panel. SchemaToDatabaseDef builds a DatabaseDef of tables,
 * fields, indexes and constraints for a schema. CheckForUpgrades builds one model for the current
 * schema and one for the schema stored in the _CelSystem table, diffs them with CompareWith, trims
 * the result with Prune and hands it to ApplyUpgrade. Every model item carries a ChangeStatus set
 * by StateItemList.Diff, and ApplyUpgrade turns those states into an ordered script run inside one
 * transaction. The button handlers create or drop the database, wipe records, and copy the whole
 * data set to and from an XML file through a temporary XmlFileDb.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using SaxdaAPI;
using Radeo.Utilities;
using System.Collections;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

namespace XmlDbAdapter {
	/// <summary>
	/// Admin panel control. TablePrefix, the connection fields and userSettings are shared by every
	/// method that names tables or opens a connection, and userSettings replaces the connection
	/// fields whenever its OverrideDefaults is set.
	/// </summary>
	[Serializable]
	public partial class SqlDbAdmin : UserControl, ICeliumClient, ISupportsUserSettings {
		/// <summary>
		/// Record built by AddForeignKey that pairs a complex type and one of its fields with the
		/// table that field links to.
		/// </summary>
		private class FKeyInfo {
			public Schema.ComplexType CType;
			public string Field;
			public string ForeignTable;
		}

		/// <summary>
		/// One table in the model. Its three child lists are keyed by Name, so StateItemList.Diff
		/// can match them against the lists of the previous model's table with the same name.
		/// </summary>
		internal class TableDef : StateItem {
			public enum StrategyType { Alter, SelectInto }

			/// <summary>
			/// Alter changes the existing table in place. SelectInto is chosen by DatabaseDef.Prune
			/// and rebuilds the table as tmp_&lt;name&gt;, copies the rows over and renames it
			/// back.
			/// </summary>
			public StrategyType Strategy = StrategyType.Alter;			
			/// <summary>
			/// Complex type the table was built from. It is null for the enum, _CelSystem and
			/// _SessionInfo tables, which Prune's default-sort check then passes over.
			/// </summary>
			public Schema.ComplexType OrgCType;
			public StateItemList<ConstraintDef> Constraints = new StateItemList<ConstraintDef>( "Name" );
			public StateItemList<FieldDef> Fields = new StateItemList<FieldDef>( "Name" );
			public StateItemList<IndexDef> Indices = new StateItemList<IndexDef>( "Name" );
			/// <summary>
			/// Rows that ApplyUpgrade writes when the table is added or updated, after deleting
			/// every existing row; each Hashtable maps a column name to its value.
			/// </summary>
			public List<Hashtable> DefaultContents;



			/// <summary>
			/// A PRIMARY KEY, UNIQUE or FOREIGN KEY constraint. Type is null exactly for foreign
			/// keys, which is how ConstraintFilterForeignKeys and GetSqlText tell them apart.
			/// </summary>
			internal class ConstraintDef : StateItem {
				public string Type;
				public string ThisField;
				public string ForeignTable;
				public string ForeignField;
				/// <summary>
				/// When false, ApplyUpgrade follows ADD CONSTRAINT with NOCHECK CONSTRAINT, so the
				/// constraint exists but is not enforced.
				/// </summary>
				public bool Enabled;

				/// <summary>
				/// A null foreignField marks a non-foreign-key constraint. The foreignTable
				/// argument then holds the constraint type and is copied into Type.
				/// </summary>
				public ConstraintDef( string name, string thisField, string foreignTable, string foreignField )
					: base( "Name", "ThisField", "ForeignTable", "ForeignField", "Enabled" ) {
					this.Name = name;
					this.ThisField = thisField;
					this.ForeignTable = foreignTable;
					this.ForeignField = foreignField;
					if (foreignField == null)
						this.Type = foreignTable;
				}

				/// <summary>
				/// For example ("PK_Order", "_RecID", "PRIMARY KEY") gives Type and ForeignTable
				/// both equal to PRIMARY KEY, and ForeignField null.
				/// </summary>
				public ConstraintDef( string name, string thisField, string type )
					: this( name, thisField, type, null ) {
				} // PK or UNIQUE constraint

				/// <summary>
				/// Builds the clause that follows ADD CONSTRAINT, for example [FK_X] FOREIGN KEY
				/// (Parent_Order_Lines) REFERENCES [Order](_RecID), or [PK_X] PRIMARY KEY (_RecID).
				/// </summary>
				public string GetSqlText( TableDef owner ) {
					string s = null;
					if (this.Type == null) {
						s = "[" + this.Name + "] FOREIGN KEY (" + this.ThisField + ") REFERENCES [" + this.ForeignTable + "](" + this.ForeignField + ")";
					} else {
						s = "[" + this.Name + "] " + this.Type + " (" + this.ThisField + ")";
					}
					return s;
				} // GetSqlText
			} // ConstraintDef



			/// <summary>
			/// One column. The names passed to the base constructor are the fields that
			/// StateItem.Compare checks, so a change to any of them marks the column Update.
			/// </summary>
			internal class FieldDef : StateItem {
				public string Type;
				public Type OriginalType;
				public Schema.ElementField OriginalField;
				public bool IsNullable;
				public bool Clustered;
				public bool Identity;
				/// <summary>
				/// Body of a computed column, written after AS. GetSqlText appends END, so the
				/// stored text is a CASE expression without its closing END.
				/// </summary>
				public string Calculation;
				/// <summary>
				/// Set by Prune for an nvarchar to ntext change, so that the SelectInto copy still
				/// carries this changed column's data into the rebuilt table.
				/// </summary>
				internal bool TryToCopyOver;

				public FieldDef() : base( "Name", "Type", "IsNullable", "Clustered", "Identity", "Calculation" ) { }
				public FieldDef( string name, string type, bool nullable, Type baseType, Schema.ElementField field )
					: this() {
					this.Name = name;
					this.Type = type;
					this.IsNullable = nullable;
					this.OriginalField = field;
					this.OriginalType = baseType;
				} // ctor
				/// <summary>
				/// Builds a column definition for CREATE TABLE or ADD. Non-nullable
				/// columns get NOT NULL with a DEFAULT taken from the CLR default of OriginalType,
				/// so adding such a column to a table that already has rows fills those rows. For a
				/// non-nullable bool field named Flag of type bit, the result is [Flag] bit
				/// followed by NOT NULL DEFAULT 0.
				/// </summary>
				public string GetSqlText( SqlDbAdmin dbadmin, ref int paramNum, Hashtable paramList, TableDef owner ) {
					string str = "[" + this.Name + "] " + (Type == null ? "" : Type) + " ";
					str += Identity ? " IDENTITY NOT NULL " : "";
					str += Calculation == null ? "" : " AS " + this.Calculation + " END ";

					object value = AppSharp.XAML.Compiler.GetDefaultForType( OriginalType );
					string defVal = "";
					// A null default becomes the empty string literal ''.
					if (value == null) {
						defVal = "''";
					} else if (value is bool) {
						defVal = ((bool)value) ? "1" : "0";
					} else if (value is System.Int64 || value is System.Int32) {
						defVal = value.ToString();
					} else if (value is System.DateTime) {
						defVal = "'" + value.ToString() + "'";
					} else {
						defVal = "'" + value.ToString() + "'";
					}

					if (!IsNullable)
						str += "NOT NULL DEFAULT " + defVal + " ";
					return str;
				} // GetSqlText
				public override bool CustomCompare( StateItem item ) {
					FieldDef compare = (FieldDef)item;
					if (compare.Type != this.Type) {
						return false;
					}
					return true;
				}
			} // FieldDef



			/// <summary>
			/// One index. Fields holds the ordered columns together with their sort direction;
			/// Owner is set only by the six-argument constructor.
			/// </summary>
			internal class IndexDef : StateItem {
				public bool Clustered;
				public bool Unique;
				public List<SortColumn> Fields = new List<SortColumn>();

				internal TableDef Owner;

				public IndexDef() : base( "Name", "Clustered", "Unique" ) { }
				/// <summary>
				/// Starts with no columns. Callers such as the default-sort index builders add
				/// SortColumn entries to Fields afterwards.
				/// </summary>
				public IndexDef( string name, bool clustered )
					: this( null, name, clustered, null, true, false ) {
				}
				public IndexDef( string name, bool clustered, string field )
					: this( name, clustered, field, true ) {
				}
				public IndexDef( string name, bool clustered, string field, bool ascDesc )
					: this( null, name, clustered, new string[] { field }, ascDesc, false ) {
				}
				/// <summary>
				/// Null and empty names in fields are skipped, so key indexes can pass their unused
				/// key slots. At most 16 named columns are kept and the rest are dropped. Every
				/// column gets the same direction, ascending when ascDesc is true.
				/// </summary>
				public IndexDef( TableDef tdef, string name, bool clustered, string[] fields, bool ascDesc, bool unique )
					: this() {
					this.Name = name;
					this.Clustered = clustered;
					this.Owner = tdef;
					this.Unique = unique;
					int fc = 0;
					if (fields != null) {
						foreach (string field in fields) {
							if (field != "" && field != null) {
								fc++;
								if (fc > 16)
									break;
								string field2 = field;
								DateTime dt = DateTime.Now;
								// As a side effect, a schema without a CreateDate gets the current
								// time stored into it here.
								if (tdef != null && tdef.OrgCType != null) {
									if (tdef.OrgCType.OwnerSchema.CreateDate == null) {
										tdef.OrgCType.OwnerSchema.CreateDate = DateTime.Now.ToString();
									}
									dt = DateParse( tdef.OrgCType.OwnerSchema.CreateDate );
								}

								SortColumn scol = new SortColumn();
								scol.ColumnID = field2;
								scol.Direction = ascDesc ? SortDirection.Ascending : SortDirection.Descending;
								this.Fields.Add( scol );
							}
						}
					}
				} // ctor
				/// <summary>
				/// Columns are compared position by position using their string forms, so
				/// reordering the same columns counts as a change.
				/// </summary>
				public override bool CustomCompare( StateItem item ) {
					IndexDef compare = (IndexDef)item;
					if (compare.Fields.Count != Fields.Count) {
						return false;
					}
					for (int i = 0; i < Fields.Count; i++) {
						if (Fields[i].ToString() != compare.Fields[i].ToString()) {
							return false;
						}
					}
					return true;
				}
				/// <summary>
				/// Produces the ON clause of CREATE INDEX, for example ON [Order]
				/// ([Parent_Root_Orders] ASC,[Date] DESC); the trailing comma is removed before the
				/// list is closed.
				/// </summary>
				public string GetSqlText( TableDef owner ) {
					string txt = "ON [" + owner.Name + "] (";
					foreach (SortColumn field in this.Fields) {
						string field2 = field.ColumnID;
						field2 = "[" + field2 + "]";
						txt += field2 + " " + (field.Direction == SortDirection.Ascending ? "ASC," : "DESC,");
					}
					if (txt.EndsWith( "," )) {
						txt = txt.Substring( 0, txt.Length - 1 );
					}
					txt += ")";
					return txt;
				}
			} // IndexDef
		} // TableDef



		/// <summary>
		/// Whole target or previous model. After CompareWith and Prune, Tables holds only the items
		/// that need work, and ApplyUpgrade acts on their states.
		/// </summary>
		internal class DatabaseDef {
			public SqlDbAdmin Owner;
			/// <summary>
			/// Set by CompareWith when the root complex type's name differs between the two
			/// schemas. CheckForUpgrades runs the upgrade on this flag even if no table changed.
			/// </summary>
			public bool NewRoot;
			public string RootTable;
			public StateItemList<TableDef> Tables = new StateItemList<TableDef>( "Name" );

			/// <summary>
			/// Reconciles the states left by CompareWith with what SQL can do. A changed child
			/// marks its table Update, and a deleted table deletes its children. Tables whose
			/// changes cannot be made with ALTER switch to SelectInto, with all their indexes and
			/// constraints rebuilt. Tables still Same are removed. The steps feed into each other,
			/// so their order matters.
			/// </summary>
			public void Prune() {
				string csName;

				// Mark updated as needing upgrading
				foreach (TableDef tdef in this.Tables) {
					// A table that Diff left Same may still have added, updated or deleted
					// columns, indexes or constraints; any one of these makes it Update.
					if (tdef.State == ChangeStatus.Same) {
						foreach (TableDef.FieldDef field in tdef.Fields) {
							if (field.State != ChangeStatus.Same) {
								tdef.State = SqlDbAdmin.ChangeStatus.Update;
							}
						}
						foreach (TableDef.IndexDef index in tdef.Indices) {
							if (index.State != SqlDbAdmin.ChangeStatus.Same) {
								tdef.State = SqlDbAdmin.ChangeStatus.Update;
							}
						}
						foreach (TableDef.ConstraintDef c in tdef.Constraints) {
							if (c.State != SqlDbAdmin.ChangeStatus.Same) {
								tdef.State = SqlDbAdmin.ChangeStatus.Update;
							}
						}
					}
				}

				// If any items that belong to a table being deleted are not deleted, force them to delete.
				foreach (TableDef tdef in this.Tables) {
					if (tdef.State == ChangeStatus.Delete) {
						foreach (TableDef.IndexDef indexDef in tdef.Indices) {
							indexDef.State = ChangeStatus.Delete;
						}
						foreach (TableDef.ConstraintDef cdef in tdef.Constraints) {
							cdef.State = ChangeStatus.Delete;
						}
					}
				}

				// If the database is being upgraded, and there are any unique indices for which the state has changed
				// then use a select into
				csName = Owner.GetTableName( "_CelSystem" );
				// With deleteAllTables checked, the unprefixed _CelSystem name is matched instead
				// of the prefixed one.
				if (Owner.deleteAllTables.Checked) {
					csName = "_CelSystem";
				}

				// Each table is visited once. Rules below can also mark other tables Update, and
				// those tables are not visited again in this pass.
				foreach (TableDef tdef in this.Tables.ToArray()) {
					if (tdef.Name == csName) {
						// always delete the schema record or cascade will not work
						tdef.Strategy = TableDef.StrategyType.SelectInto;
						if (tdef.State == SqlDbAdmin.ChangeStatus.Same) {
							tdef.State = SqlDbAdmin.ChangeStatus.Update;
						}
					}

					// OldItem is the previous model's table. A missing or empty previous
					// DefaultSort together with a non-empty new one switches the table to
					// SelectInto.
					if (tdef.OldItem != null) {
						TableDef old2 = (TableDef)tdef.OldItem;
						if (old2.OrgCType != null && (old2.OrgCType.DefaultSort == null || old2.OrgCType.DefaultSort.Length==0) &&
							tdef.OrgCType != null && (tdef.OrgCType.DefaultSort != null && tdef.OrgCType.DefaultSort.Length > 0)) {
							tdef.Strategy = TableDef.StrategyType.SelectInto;
						}
					}

					// A new table is always created whole, so all of its constraints and indexes
					// are marked Add, whatever Diff found for them.
					if (tdef.State == ChangeStatus.Add) {
						tdef.Strategy = TableDef.StrategyType.SelectInto;
						// ensure all constraints are added too if they are not directly
						foreach (TableDef.ConstraintDef cdef in tdef.Constraints) {
							cdef.State = ChangeStatus.Add;
						}
						foreach (TableDef.IndexDef indexDef in tdef.Indices) {
							indexDef.State = ChangeStatus.Add;
						}
					} else {
						// force a select into if any unique index has changed
						foreach (TableDef.IndexDef indexDef in tdef.Indices) {
							// A unique index that is new, or was not unique before, would fail on
							// existing duplicate rows. The table is therefore rebuilt, and
							// ApplyUpgrade deletes the duplicates with CheckForUniqueIndexDups
							// before the indexes are created.
							if (indexDef.Unique) {
								if (indexDef.OldItem == null || (indexDef.OldItem != null && !((TableDef.IndexDef)indexDef.OldItem).Unique)) {
									tdef.Strategy = TableDef.StrategyType.SelectInto;
								}
							}
						}
						// ensure all constraints are rebuilt too if they are not pure add / deletes
						if (tdef.State == ChangeStatus.Update && tdef.Strategy == TableDef.StrategyType.SelectInto) {
							foreach (TableDef.ConstraintDef cdef in tdef.Constraints) {
								if (cdef.State == ChangeStatus.Same) {
									cdef.State = ChangeStatus.Update;
								}
							}
						}

						// select into requires that all the columns be built, because during the temp table build the types might have changed
						foreach (TableDef.FieldDef field in tdef.Fields) {
							// In SelectInto only Same columns and TryToCopyOver columns are
							// copied, so a changed column otherwise starts empty in the rebuilt
							// table.
							if (field.State == ChangeStatus.Update) {
								// ALTER COLUMN can neither add nor remove IDENTITY (a root change).
								if (field.Type == "image" || field.Type == "timestamp" || field.Identity != ((TableDef.FieldDef)field.OldItem).Identity) {
									// There is no conversion that can go directly between image and datetime, or image and nvarchar
									tdef.Strategy = TableDef.StrategyType.SelectInto;
								}
								// OldItem is always set here, because Diff marks a field Update
								// only after Compare has stored the old one.
								string oldFieldType = ((TableDef.FieldDef)field.OldItem).Type;
								if (oldFieldType == "ntext" || oldFieldType == "text") {
									if (field.Type != oldFieldType) {
										// Text field cannot be casted directly to other types;
										tdef.Strategy = TableDef.StrategyType.SelectInto;
									}
								}
								if (oldFieldType == "datetime") {
									if (field.Type != "ntext" && field.Type != "nvarchar") {
										// date cannot be casted to anything other than text
										tdef.Strategy = TableDef.StrategyType.SelectInto;
									}
								}
								// Example: nvarchar(255) to nvarchar(1024) stays Alter, while
								// nvarchar(255) to int forces SelectInto.
								if (oldFieldType.StartsWith( "nvarchar" ) ) {
									if (field.Type != "ntext" && !field.Type.StartsWith( "nvarchar" ) ) {
										// nvarchar cannot be casted to anything other than text
										tdef.Strategy = TableDef.StrategyType.SelectInto;
									}
								}
								// nvarchar to ntext also uses SelectInto, but TryToCopyOver lets
								// the insert into the tmp_ table still copy the column.
								if(oldFieldType.StartsWith( "nvarchar" ) && field.Type == "ntext") {
									tdef.Strategy = TableDef.StrategyType.SelectInto;
									field.TryToCopyOver = true;
								}
							}
							// Any added or changed column causes the indexes and constraints on
							// that column to be rebuilt. Under SelectInto all of them are rebuilt,
							// since the table itself is recreated.
							if (field.State == ChangeStatus.Add || field.State == ChangeStatus.Update) {
								// all indexes of all columns modified need to be dropped
								// otherwise you will get some random errors about unable to drop columns
								foreach (TableDef.IndexDef indexDef in tdef.Indices) {
									foreach (SortColumn column in indexDef.Fields) {
										if (column.ColumnID == field.Name) {
											if (indexDef.State == SqlDbAdmin.ChangeStatus.Same) {
												indexDef.State = SqlDbAdmin.ChangeStatus.Update;
											}
										}
									}
									if (tdef.Strategy == TableDef.StrategyType.SelectInto) {
										if (indexDef.State == SqlDbAdmin.ChangeStatus.Same) {
											indexDef.State = SqlDbAdmin.ChangeStatus.Update;
										}
									}
								}
								foreach (TableDef.ConstraintDef cdef in tdef.Constraints) {
									if (cdef.ThisField == field.Name) {
										if (cdef.State == SqlDbAdmin.ChangeStatus.Same) {
											cdef.State = SqlDbAdmin.ChangeStatus.Update;
										}
									}
									if (tdef.Strategy == TableDef.StrategyType.SelectInto) {
										if (cdef.State == SqlDbAdmin.ChangeStatus.Same) {
											cdef.State = SqlDbAdmin.ChangeStatus.Update;
										}
									}
								}
							}
						}
					}

					// if a table is going to be recreated with a selectinto, all other tables that join to this one, need to be recreated
					if (tdef.Strategy == TableDef.StrategyType.SelectInto) {
						// Foreign keys in other tables that reference this table are rebuilt too.
						// Their tables are marked Update so that ApplyUpgrade drops those keys
						// before this table is dropped and renamed.
						foreach (TableDef tdef2 in this.Tables) {
							foreach (TableDef.ConstraintDef cdef in tdef2.Constraints) {
								if (cdef.ForeignTable == tdef.Name) {
									if (cdef.State == ChangeStatus.Same) {
										cdef.State = ChangeStatus.Update;
									}
									if (tdef2.State == ChangeStatus.Same) {
										tdef2.State = SqlDbAdmin.ChangeStatus.Update;
									}
								}
							}
						}
					}

					// when the strategy is changed to selectinto, there is no syntax supported to work with
					// constraints or indices, so they all have to be deleted.
					if (tdef.Strategy == TableDef.StrategyType.SelectInto) {
						foreach (TableDef.ConstraintDef cdef in tdef.Constraints) {
							if (cdef.State == ChangeStatus.Same) {
								cdef.State = SqlDbAdmin.ChangeStatus.Update;
							}
						}
						foreach (TableDef.IndexDef cdef in tdef.Indices) {
							if (cdef.State == ChangeStatus.Same) {
								cdef.State = SqlDbAdmin.ChangeStatus.Update;
							}
						}
					}
				}

				// Tables with nothing to do are removed from the model, so Tables.Count afterwards
				// is the number of tables the upgrade touches.
				foreach (TableDef tdef in this.Tables.ToArray()) {
					if (tdef.State == ChangeStatus.Same) {
						this.Tables.Remove( tdef );
					}
				}
			} // Prune
			/// <summary>
			/// Diffs this model, built from the new schema, against oldDef, built from the stored
			/// schema. It sets State and OldItem on every table and, for tables present in both, on
			/// their indexes, constraints and fields. Tables found only in oldDef are appended to
			/// Tables with State Delete.
			/// </summary>
			public void CompareWith( bool forceNewCelSystem, DatabaseDef oldDef ) {
				if (oldDef.RootTable != this.RootTable) {
					this.NewRoot = true;
				}
				this.Tables.Diff( oldDef.Tables );
				foreach (TableDef tdef in this.Tables) {
					// Added and deleted tables have no counterpart, and a deleted table's OldItem
					// is not set, so only tables present in both models get child diffs.
					if (tdef.State != ChangeStatus.Delete  && tdef.State != ChangeStatus.Add) {
						tdef.Indices.Diff( ( (TableDef)tdef.OldItem ).Indices );
						tdef.Constraints.Diff( ( (TableDef)tdef.OldItem ).Constraints );
						tdef.Fields.Diff( ( (TableDef)tdef.OldItem ).Fields );
					}
					// The _CelSystem table is always marked Update when it already existed, so its
					// default row holding the new schema is rewritten on every upgrade.
					if (tdef.Name == Owner.GetTableName( "_CelSystem" )) {
						if (oldDef.Tables.Find( Owner.GetTableName( "_CelSystem" ) ) != null) {
							tdef.State = SqlDbAdmin.ChangeStatus.Update;
						}
					}
					bool processed = false;
					// Default rows differ when their counts differ, or when a key present in an
					// old row holds a different value; keys missing from the old row are ignored.
					// Example: old {EntryID=A, Position=1} against new {EntryID=A, Position=2}
					// marks the table Update.
					if (tdef.DefaultContents != null && tdef.State == SqlDbAdmin.ChangeStatus.Same) {
						int pos = 0;
						if (((TableDef)tdef.OldItem).DefaultContents == null || ((TableDef)tdef.OldItem).DefaultContents.Count != tdef.DefaultContents.Count) {
							processed = true;
						} else {
							foreach (Hashtable h in tdef.DefaultContents) {
								Hashtable h2 = ((TableDef)tdef.OldItem).DefaultContents[pos];
								foreach (DictionaryEntry de in h) {
									if (h2[de.Key] != null && !h2[de.Key].Equals( de.Value )) {
										processed = true;
									}
								}
								pos++;
							}
						}
						if (processed) tdef.State = SqlDbAdmin.ChangeStatus.Update;
					}
				}
			} // CompareWith
		} // DatabaseDef

		/// <summary>
		/// Change state of a model item after a diff; Same items need no SQL.
		/// </summary>
		internal enum ChangeStatus { Same, Delete, Add, Update }

		/// <summary>
		/// Base of every model item. The field names given to the constructor are read by
		/// reflection in Compare, so they must match public fields of the subclass.
		/// </summary>
		internal class StateItem {
			public ChangeStatus State = ChangeStatus.Same;
			public string Name;
			/// <summary>
			/// Matching item from the previous model. It is set by Compare and stays null for added
			/// items.
			/// </summary>
			public StateItem OldItem;
			private string[] Fields;

			public StateItem( params string[] fields ) {
				this.Fields = fields;
			} // StateItem

			/// <summary>
			/// Records item as OldItem, compares each listed field by reflection, and then calls
			/// CustomCompare. Boxed values are compared with Equals, so two separate boxes holding
			/// 5 match. A null value on one side and a non-null value on the other count as a
			/// difference, while null against null matches.
			/// </summary>
			public bool Compare( StateItem item ) {
				this.OldItem = item;
				foreach (string field in this.Fields) {
					object oldVal = item.GetType().GetField( field ).GetValue( item );
					object newVal =    this.GetType().GetField( field ).GetValue( this );
					if (oldVal == null && newVal != null) {
						return false;
					}
					if (oldVal != newVal && !oldVal.Equals( newVal ) ) {
						return false;
					}
				}
				if (this.CustomCompare( item ) == false) {
					return false;
				}
				return true;
			} // Compare
			public virtual bool CustomCompare( StateItem item ) { return true; }
		} // StateItem
		
		/// <summary>
		/// List of model items with lookup by the field named in Key, which is read by reflection.
		/// </summary>
		internal class StateItemList<T> : List<T> where T : StateItem {
			public string Key;
			private Hashtable cache = null;

			public StateItemList( string key ) { this.Key = key; }
			/// <summary>
			/// Marks this new list against oldList. Items found only in oldList get Delete and are
			/// appended here, items found only here get Add, and matched items become Update or
			/// Same according to Compare. Example: old {A,B} against new {B,C} gives B Same or
			/// Update, C Add, and A appended as Delete.
			/// </summary>
			public void Diff( StateItemList<T> oldList ) {
				StateItemList<T> toDel = new StateItemList<T>( "Name" );
				foreach (T item in oldList) {
					// This lookup builds this list's cache now, before the deleted items are
					// appended, so later Find calls do not return those appended items.
					StateItem exists = this.Find( item.Name );
					if (exists == null) {
						item.State = ChangeStatus.Delete;
						toDel.Add( item );
						continue;
					}
					if (exists.Compare( item ) == false) {
						if (exists.State == ChangeStatus.Same) {
							exists.State = ChangeStatus.Update;
						}
					} else {
						exists.State = ChangeStatus.Same;
					}
				}
				foreach (T item in this) {
					StateItem existsOld = oldList.Find( item.Name );
					if (existsOld == null) {
						item.State = ChangeStatus.Add;
					}
				}
				this.AddRange( toDel );
			} // Diff
			/// <summary>
			/// Returns a new list of the items in the given state, kept in list order.
			/// </summary>
			public StateItemList<T> Filter( ChangeStatus status ) {
				StateItemList<T> list = new StateItemList<T>( this.Key );
				foreach (StateItem item in this) {
					if (item.State == status) {
						list.Add( (T)item );
					}
				}
				return list;
			}
			/// <summary>
			/// true returns only foreign keys (Type null), and false returns only PRIMARY KEY and
			/// UNIQUE constraints. Every item in the list must be a ConstraintDef.
			/// </summary>
			public StateItemList<TableDef.ConstraintDef> ConstraintFilterForeignKeys( bool includeExclude ) {
				StateItemList<TableDef.ConstraintDef> list = new StateItemList<TableDef.ConstraintDef>( this.Key );
				foreach (StateItem item in this) {
					TableDef.ConstraintDef c = (TableDef.ConstraintDef)item;
					if (includeExclude) {
						if (c.Type == null) {
							list.Add( c );
						}
					} else {
						if (c.Type != null) {
							list.Add( c );
						}
					}
				}
				return list;
			}

			/// <summary>
			/// The first call builds a name-to-item table from the current items and keeps it, so
			/// items added or removed later are not reflected. For duplicate keys the last item
			/// wins, and an unknown key returns null.
			/// </summary>
			public StateItem Find( string key ) {
				if (cache == null) {
					cache = new Hashtable();
					foreach (StateItem item in this) {
						string key2 = (string)item.GetType().GetField( this.Key ).GetValue( item );
						cache[key2] = item;
					}
				}
				return (StateItem)cache[key];
			}
		} // SateItemList


		/// <summary>
		/// Number of F/K column pairs in each __PX path index table that CreatePathIndexTables
		/// builds.
		/// </summary>
		public static int PathItemsPerIndexRow = 6;

		public string DbName = "";
		public bool TrustedConnection = true;
		public string UserName = "";

		/// <summary>
		/// Width of the F columns in the path index tables, and the name length limit for
		/// non-primitive fields in SchemaToDatabaseDef. CheckForUpgrades resets it to 50.
		/// </summary>
		public int MaxFieldTypeSize = 50;

		private IQueryEngineHost host;
		/// <summary>
		/// Supplies commands, feature flags and connection setup; it must be set before any SQL is
		/// run.
		/// </summary>
		public BaseSqlAdapter Adapter;

		public string Server;
		public string Password;
		[ObjectSource( typeof( Schema ) )]
		public string SchemaReference;

		/// <summary>
		/// Prepended to generated table, index and constraint names by GetTableName and by the
		/// constraint name builders. OnLoadComplete turns null into an empty string.
		/// </summary>
		public string TablePrefix;
		/// <summary>
		/// Set after the first CheckForUpgrades call on this instance, whatever its outcome, so
		/// later calls return false at once.
		/// </summary>
		private bool doneUpgrade;
		private SqlAdapterUserSettings userSettings = new SqlAdapterUserSettings();

		/// <summary>
		/// Suffix of the int column that holds the linked row's _RecID for a foreign-link field.
		/// </summary>
		public const string ForeignTableLinkFieldSuffix = "__RecID";
		/// <summary>
		/// Suffix of the ntext column added next to Image and Blob fields.
		/// </summary>
		public const string BlobFieldSuffix = "__BLOB";
		/// <summary>
		/// Command timeout in seconds for upgrade and drop commands, applied only when the adapter
		/// reports timeout support.
		/// </summary>
		public const int UpgradeCommandTimeout = 240;
		/// <summary>
		/// Prefixed to each batch that RunSql sends when the adapter supports it. SQL Server
		/// requires ARITHABORT ON when writing to tables with indexes on computed columns, such as
		/// the UNQ_ columns.
		/// </summary>
		const string sqlServerSets = "SET ARITHABORT ON\r\n";

		private System.ComponentModel.IContainer components;
		private Button CreateDbButton;
		private Button DownloadDbButton;
		private Button UploadDatabaseButton;
		private Button DeleteAllButton;
		private CheckBox createDbCheck;
		private CheckBox recreateDbCheck;
		private CheckBox deleteTablesCheck;
		private Button UpgradeDbButton;
		private TextBox SqlOutputTextBox;
		private CheckBox deleteAllTables;

		public SqlDbAdmin() {
			this.InitializeComponent();
		}

		private void SqlDbAdmin_Load( object sender, EventArgs e ) {
		}

		/// <summary>
		/// Stores the host that is used for errors, traces, temp files and schema resolution; it
		/// must run before any method that uses host.
		/// </summary>
		public void OnLoadComplete( IQueryEngineHost ws ) {
			host = ws;
			if (TablePrefix == null) {
				TablePrefix = "";
			}
		} // OnLoadComplete

		/// <summary>
		/// Appends a statement followed by a blank line. Null is skipped, so callers can pass
		/// adapter results that may be null.
		/// </summary>
		void AddSql( StringBuilder str, string sql ) {
			if (sql != null) {
				str.Append( sql + "\r\n\r\n" );
			}
		} // AddSql
		/// <summary>
		/// Runs a script as separate commands inside the given transaction. With batch support it
		/// splits on lines holding only GO. Otherwise it splits on every line break and skips blank
		/// and GO lines, so each statement must then sit on one line. Every command gets all the
		/// parameters in prams. A failing command is reported to the host with its text and the
		/// exception is rethrown, which makes ApplyUpgrade roll back.
		/// </summary>
		void RunSql( IDbConnection conn, IDbTransaction txn, Hashtable prams, string sql ) {
			string sep = "\r\nGO\r\n";
			if (this.Adapter.GetSupportedFeatures().SupportsBatchedQueries == false) {
				sep = "\r\n";
			}
			string[] lines = sql.Split( new string[] { sep }, StringSplitOptions.RemoveEmptyEntries );
			foreach (string line in lines) {
				if (this.Adapter.GetSupportedFeatures().SupportsBatchedQueries == false) {
					if (line == "" || line == "GO") {
						continue;
					}
				}
				try {
					string sqlServerSets2 = sqlServerSets;
					if (this.Adapter.GetSupportedFeatures().SupportsArithAbort == false) {
						sqlServerSets2 = "";
					}
					IDbCommand cmd = Adapter.CreateCommand( sqlServerSets2 + line, conn );
					if (this.Adapter.GetSupportedFeatures().SupportsTimeout) {
						cmd.CommandTimeout = UpgradeCommandTimeout;
					}
					cmd.Parameters.Clear();

					foreach (DictionaryEntry entry in prams) {
						IDbDataParameter param = cmd.CreateParameter();
						param.ParameterName = entry.Key.ToString();
						param.Value = entry.Value;
						cmd.Parameters.Add( param );
					}
					cmd.Transaction = txn;
					int count = cmd.ExecuteNonQuery();
					cmd.Dispose();
				} catch (Exception ex) {
					host.ReportError( this, "RunSql", "Error Running SQL", ex.Message + ": '" + line + "'", ex.ToString() );
					throw;
				}
			}
		} // RunSql

		/// <summary>
		/// On adapters with SQL variables, wraps cmd so it runs only when an object named
		/// dbo.&lt;cn&gt; exists. A drop of a missing constraint is then skipped instead of failing
		/// the transaction.
		/// </summary>
		string IgnoreFKErrors( string table, string cn, string cmd ) {
			if (this.Adapter.GetSupportedFeatures().SupportsSqlVariables) {
				return "IF (OBJECT_ID(N'dbo." + cn + "')) IS NOT NULL " + cmd;
			}
			return cmd;
		}

		/// <summary>
		/// Builds and runs the upgrade script for a pruned model in one transaction. Drops come
		/// first, in dependency order: foreign keys, other indexes, PK and UNIQUE constraints, the
		/// IDX_PRIMARY index, then whole tables. Column drops and adds, SelectInto rebuilds and new
		/// tables follow, then indexes, PK and UNIQUE constraints, and finally foreign keys.
		/// Default rows are written by a second script in the same transaction. Any failure rolls
		/// everything back and rethrows.
		/// </summary>
		internal void ApplyUpgrade( IDbConnection conn, DatabaseDef ddef ) {
			int paramNum = 1;
			Hashtable paramList = new Hashtable();

			StringBuilder output = new StringBuilder();

			IDbCommand cmd = Adapter.CreateCommand( "", conn );
			if (this.Adapter.GetSupportedFeatures().SupportsTimeout) {
				cmd.CommandTimeout = UpgradeCommandTimeout;
			}
			IDbTransaction txn = conn.BeginTransaction();

			try {
				// Foreign keys are dropped first, because a key, index or table cannot be dropped
				// while a foreign key still references it.
				if(this.Adapter.GetSupportedFeatures().SupportsForeignKeys) {
					foreach (TableDef td in ddef.Tables) {
						if (td.State == ChangeStatus.Update || td.State == ChangeStatus.Delete) {
							foreach (TableDef.ConstraintDef cd in td.Constraints.ConstraintFilterForeignKeys( true )) {
								if (cd.State == ChangeStatus.Update || cd.State == ChangeStatus.Delete) {
									AddSql( output, IgnoreFKErrors( td.Name, cd.Name, "ALTER TABLE [" + td.Name + "] DROP CONSTRAINT [" + cd.Name + "]" ) );
								}
							}
						}
					}
				}
				foreach (TableDef td in ddef.Tables) {
					if (td.State == ChangeStatus.Update || td.State == ChangeStatus.Delete) {
						foreach (TableDef.IndexDef idx in td.Indices) {
							if (idx.State == ChangeStatus.Update || idx.State == ChangeStatus.Delete) {
								// An index whose previous definition had no columns was never
								// created, so there is nothing to drop.
								if (idx.OldItem == null || ((TableDef.IndexDef)idx.OldItem).Fields.Count != 0) {
									// IDX_PRIMARY is held back for a later pass, which runs after
									// the constraints are dropped.
									if (idx.Name != this.GetTableName( "IDX_PRIMARY" )) {
										if (this.Adapter.GetSupportedFeatures().SupportsSqlVariables) {
											AddSql( output, string.Format( "IF EXISTS (SELECT * FROM sysindexes WHERE id = OBJECT_ID('{0}') AND name = '{1}') DROP INDEX {2}", td.Name, idx.Name, " [" + td.Name + "].[" + idx.Name + "]" ) );
										} else {
											AddSql( output, string.Format( "DROP INDEX {0}", "[" + td.Name + "].[" + idx.Name + "]" ) );
										}
									}
								}
							}
						}
					}
				}
				foreach (TableDef td in ddef.Tables) {
					if (td.State == ChangeStatus.Update || td.State == ChangeStatus.Delete) {
						foreach (TableDef.ConstraintDef c in td.Constraints.ConstraintFilterForeignKeys( false )) {
							if (c.State == ChangeStatus.Update || c.State == ChangeStatus.Delete) {
								AddSql( output, IgnoreFKErrors( td.Name, c.Name, "ALTER TABLE [" + td.Name + "] DROP CONSTRAINT [" + c.Name + "]" ) );
							}
						}
					}
				}
				// This second index pass drops only IDX_PRIMARY.
				foreach (TableDef td in ddef.Tables) {
					if (td.State == ChangeStatus.Update || td.State == ChangeStatus.Delete) {
						foreach (TableDef.IndexDef idx in td.Indices) {
							if (idx.State == ChangeStatus.Update || idx.State == ChangeStatus.Delete) {
								if (idx.OldItem == null || ((TableDef.IndexDef)idx.OldItem).Fields.Count != 0) {
									if (idx.Name == this.GetTableName( "IDX_PRIMARY" )) {
										if (this.Adapter.GetSupportedFeatures().SupportsSqlVariables) {
											AddSql( output, string.Format( "IF EXISTS (SELECT * FROM sysindexes WHERE id = OBJECT_ID('{0}') AND name = '{1}') DROP INDEX {2}", td.Name, idx.Name, " [" + td.Name + "].[" + idx.Name + "]" ) );
										} else {
											AddSql( output, string.Format( "DROP INDEX {0}", "[" + td.Name + "].[" + idx.Name + "]" ) );
										}
									}
								}
							}
						}
					}
				}

				// Deleted tables are dropped in descending name order, so for example Order__PX
				// goes before Order.
				List<string> droppingTables = new List<string>();
				foreach (TableDef td in ddef.Tables) {
					if (td.State == ChangeStatus.Delete) {
						droppingTables.Add( td.Name );
					}
				}
				droppingTables.Sort();
				droppingTables.Reverse();
				foreach (string name in droppingTables) {
					AddSql( output, "DROP TABLE [" + name + "]" );
				}

				// complete any pending deletes before running table level murder (for example deleting a field)
				output.Append( "\r\nGO\r\n" );

				// drop changed explicit fields
				foreach (TableDef table in ddef.Tables) {
					// Only Alter tables drop columns here; SelectInto tables lose deleted columns
					// by leaving them out of the rebuilt table. Computed columns are dropped
					// first, because they may refer to the plain columns dropped next.
					if (table.Strategy == TableDef.StrategyType.Alter) {
						foreach (TableDef.FieldDef field in table.Fields) {
							if (field.State == ChangeStatus.Delete && field.Calculation != null) {
								AddSql( output, "ALTER TABLE [" + table.Name + "] DROP COLUMN [" + field.Name + "]" );
							}
						}
						foreach (TableDef.FieldDef field in table.Fields) {
							if (field.State == ChangeStatus.Delete && field.Calculation == null) {
								// Removing a Parent_ column also removes the rows that were
								// children through that relation, rather than leaving them without
								// a parent link.
								if (field.Name.StartsWith( "Parent_" ) ) {
									AddSql( output, "DELETE FROM [" + table.Name + "] WHERE [" + field.Name + "] IS NOT NULL" );
								}
								AddSql( output, "ALTER TABLE [" + table.Name + "] DROP COLUMN [" + field.Name + "]" );
							}
						}
					}
				}

				// add new fields that can be added goes to all table types
				foreach (TableDef table in ddef.Tables) {
					// Existing Alter tables add new columns, each in its own batch, and then alter
					// changed columns in place. New tables are created in the SelectInto pass,
					// since Prune gives every added table that strategy.
					if (table.Strategy == TableDef.StrategyType.Alter) {
						if (table.State != ChangeStatus.Add && table.State != ChangeStatus.Delete) {
							bool hit = false;
							string sql = "";
							// first add null fields
							foreach (TableDef.FieldDef field in table.Fields.Filter( ChangeStatus.Add )) {
								sql += "ALTER TABLE [" + table.Name + "] ";
								sql += "ADD " + field.GetSqlText( this, ref paramNum, paramList, table );
								sql += "\r\nGO\r\n";
								hit = true;
							}
							foreach (TableDef.FieldDef field in table.Fields.Filter( ChangeStatus.Update )) {
								sql += "ALTER TABLE [" + table.Name + "] ";
								// ALTER COLUMN takes the type and nullability alone, without DEFAULT or IDENTITY.
								sql += "ALTER COLUMN [" + field.Name + "] " + field.Type + (field.IsNullable ? " NULL" : " NOT NULL");
								sql += "\r\n";
								hit = true;
							}
							if (hit)
								AddSql( output, sql );

						}
					}
				}

				foreach (TableDef table in ddef.Tables) {
					// SelectInto covers two cases: an updated table is rebuilt through tmp_<name>,
					// and an added table is created directly and then set up by the adapter.
					if (table.Strategy == TableDef.StrategyType.SelectInto) {
						if (table.State == SqlDbAdmin.ChangeStatus.Update) {
							string sql = "CREATE TABLE [tmp_" + table.Name + "] (";
							foreach (TableDef.FieldDef td in table.Fields) {
								if (td.State != SqlDbAdmin.ChangeStatus.Delete) {
									sql += td.GetSqlText( this, ref paramNum, paramList, table ) + ",";
								}
							}
							// Strips the trailing comma before closing the column list.
							sql = sql.Substring( 0, sql.Length - 1 ) + ")";
							AddSql( output, sql );

							TableDef.IndexDef uniqueIndex = null;
							// _CelSystem and _SessionInfo are rebuilt without copying rows;
							// _CelSystem gets its row back from DefaultContents in the second
							// script.
							if (table.Name != this.GetTableName( "_CelSystem" ) && table.Name != this.GetTableName( "_SessionInfo" )) {
								// identity_insert lets the copy keep the old _RecID values, which
								// other tables' Parent_ and __RecID columns refer to.
								if (table.Fields.Exists( f => f.Identity )) AddSql( output, "set identity_insert [tmp_" + table.Name + "] on" );
								sql = "";
								// If several unique indexes remain, the last one in the list is
								// used to remove duplicates.
								foreach (TableDef.IndexDef index in table.Indices) {
									if (index.Unique && index.State != ChangeStatus.Delete) {
										uniqueIndex = index;
									}
								}
								// The copied columns are plain columns that are unchanged or
								// flagged TryToCopyOver. The same list is used on both sides of
								// insert ... select, so the columns line up by name.
								foreach (TableDef.FieldDef field in table.Fields) {
									if (string.IsNullOrEmpty( field.Calculation )) {
										if (field.State == ChangeStatus.Same || field.TryToCopyOver) {
											sql += "[" + field.Name + "], ";
										}
									}
								}

								if (sql != "") {
									sql = sql.Substring( 0, sql.Length - 2 );
								} else {
									throw new ApplicationException( "Cannot select into from an empty table" );
								}

								AddSql( output, "insert into [tmp_" + table.Name + "] (" + sql + ") select " + sql + " from [" + table.Name + "] " );
								if (table.Fields.Exists( f => f.Identity )) AddSql( output, "set identity_insert [tmp_" + table.Name + "] off" );
							}
							// The old table is dropped and tmp_<name> takes its place, so its
							// indexes and constraints must be created again; Prune ensured this by
							// marking them Update.
							AddSql( output, "drop table [" + table.Name + "]" );
							AddSql( output, "exec sp_rename 'tmp_" + table.Name + "', '" + table.Name + "'" );

							// Runs after the rename, so the duplicate delete works on the final
							// table name.
							CheckForUniqueIndexDups( output, table, uniqueIndex );
						} else if (table.State == SqlDbAdmin.ChangeStatus.Add) {
							string sql = "CREATE TABLE [" + table.Name + "] (";
							foreach (TableDef.FieldDef td in table.Fields) {
								sql += td.GetSqlText( this, ref paramNum, paramList, table ) + ",";
							}
							sql = sql.Substring( 0, sql.Length - 1 ) + ")";
							AddSql( output, sql );

							// Adapter-specific setup for the new table; nothing is added when the
							// adapter returns null.
							AddSql( output, this.Adapter.SetUpTable( table ) );
						}
					}
				}

				// add indices
				foreach (TableDef tdef in ddef.Tables) {
					if (tdef.State != ChangeStatus.Delete) {
						foreach (TableDef.IndexDef indexDef in tdef.Indices) {
							// Indexes without columns, such as an empty key index, are not
							// created.
							if (indexDef.State == ChangeStatus.Add || indexDef.State == ChangeStatus.Update) {
								if (indexDef.Fields.Count > 0) {
									string clust = "";
									if (this.Adapter.GetSupportedFeatures().SupportsClusteredIndexes) {
										// CLUSTERED is used only for new tables; on existing or
										// rebuilt tables the index is always NONCLUSTERED.
										clust = (indexDef.Clustered && tdef.State == ChangeStatus.Add) ? "CLUSTERED " : "NONCLUSTERED ";
									}
									string indText = "CREATE " + (indexDef.Unique ? " UNIQUE " : "") + clust + " INDEX " + indexDef.Name + " " + indexDef.GetSqlText( tdef );
									AddSql( output, indText );
								}
							}
						}
					}
				}
				// Separates the index batch from the constraint statements.
				AddSql( output, "\r\nGO\r\n" );

				// create all constraints except foreign key ones
				foreach (TableDef table in ddef.Tables) {
					if (table.State != ChangeStatus.Delete) {
						foreach (TableDef.ConstraintDef cdef in table.Constraints.ConstraintFilterForeignKeys( false )) {
							if (cdef.State == ChangeStatus.Add || cdef.State == ChangeStatus.Update) {
								AddSql( output, "ALTER TABLE [" + table.Name + "] ADD CONSTRAINT " + cdef.GetSqlText( table ) );
							}
						}
					}
				}
				// create all constraints for foreign keys
				if (this.Adapter.GetSupportedFeatures().SupportsForeignKeys) {
					foreach (TableDef table in ddef.Tables) {
						if (table.State != ChangeStatus.Delete) {
							foreach (TableDef.ConstraintDef cdef in table.Constraints.ConstraintFilterForeignKeys( true )) {
								if (cdef.State == ChangeStatus.Add || cdef.State == ChangeStatus.Update) {
									// WITH NOCHECK adds the foreign key without checking existing
									// rows, so copied rows that point at missing parents do not
									// stop the upgrade.
									AddSql( output, "ALTER TABLE [" + table.Name + "] WITH NOCHECK ADD CONSTRAINT " + cdef.GetSqlText( table ) );
								}
							}
						}
					}
					foreach (TableDef td in ddef.Tables) {
						if (td.State != ChangeStatus.Delete) {
							foreach (TableDef.ConstraintDef cdef in td.Constraints) {
								if (cdef.State == ChangeStatus.Add || cdef.State == ChangeStatus.Update) {
									// Constraints built with Enabled false, which includes every
									// foreign key that SchemaToDatabaseDef creates, are then
									// disabled.
									if (!cdef.Enabled) {
										AddSql( output, "ALTER TABLE [" + td.Name + "] NOCHECK CONSTRAINT [" + cdef.Name + "]" );
									}
								}
							}
						}
					}
				}
				// The first script runs here; default rows are written in a second run, so they go
				// into the finished tables.
				RunSql( conn, txn, paramList, output.ToString() );
				output = new StringBuilder();
				cmd.Dispose();

				cmd = Adapter.CreateCommand( "", conn );
				if (this.Adapter.GetSupportedFeatures().SupportsTimeout) {
					cmd.CommandTimeout = UpgradeCommandTimeout;
				}
				// Default rows use parameters. paramList keeps its earlier entries, so every
				// command receives all the parameters collected so far.
				foreach (TableDef table in ddef.Tables) {
					if (table.State == ChangeStatus.Add || table.State == ChangeStatus.Update) {
						if (table.DefaultContents != null) {
							// Existing rows are cleared first, so the table ends up holding
							// exactly its default rows.
							AddSql( output, "DELETE FROM [" + table.Name + "]" );
							foreach (Hashtable hash in table.DefaultContents) {
								string insertSql = "INSERT INTO [" + table.Name + "] (";
								string cols = "";
								string vals = "";
								// Keys and values come from one pass over the same Hashtable, so
								// the column and parameter lists stay in matching order. Example:
								// {EntryID=A, Position=1} with paramNum at 1 gives
								// (EntryID,Position) VALUES (@P2,@P3), in whatever key order the
								// Hashtable yields.
								foreach (DictionaryEntry value in hash) {
									cols += value.Key.ToString() + ",";
									vals += AddParam( ref paramNum, paramList, value.Value ) + ",";
								}
								cols = cols.Substring( 0, cols.Length - 1 );
								vals = vals.Substring( 0, vals.Length - 1 );

								insertSql += cols + ") VALUES (" + vals + ")\r\n";
								AddSql( output, insertSql );
							}
						}
					}
				}
				RunSql( conn, txn, paramList, output.ToString() );

				txn.Commit();
			} catch {
				txn.Rollback();
				throw;
			}
		} // ApplyUpgrade

		/// <summary>
		/// Deletes rows that repeat another row on all columns of uniqueIndex, keeping the lowest
		/// _RecID in each group. Example: rows with _RecID 3 and 7 that share Parent and ID keep
		/// only 3. Nothing happens when there is no unique index or it is being deleted.
		/// </summary>
		void CheckForUniqueIndexDups( StringBuilder output, TableDef tdef, TableDef.IndexDef uniqueIndex ) {
			if (uniqueIndex != null && uniqueIndex.State != ChangeStatus.Delete) {
				string bypassFields = "";
				foreach (SortColumn column in uniqueIndex.Fields) {
					bypassFields += "[" + column.ColumnID + "],";
				}
				bypassFields = bypassFields.Trim( new char[] { ',' } );
				AddSql( output, "\r\nGO\r\n" );
				AddSql( output, "delete from [" + tdef.Name + "] where not _RecID in (select min(_RecID) from [" + tdef.Name + "] group by " + bypassFields + ")" );
			}
		}

		string AddParam( ref int paramCount, Hashtable coll, object val ) {
			if (val == null) {
				val = System.DBNull.Value;
			}
			paramCount = paramCount + 1;
			string paramName = "P" + paramCount.ToString();
			coll.Add( paramName, val );
			return "@" + paramName;
		}

		/// <summary>
		/// After two confirmations, deletes everything under the root path and then inserts a fresh
		/// empty file database from the root, so the root record exists again.
		/// </summary>
		private void DeleteAllButton_Click( object sender, EventArgs e ) {
			if (MessageBox.Show( this, "Delete ALL records from the database?", "Confirm Delete", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 ) == System.Windows.Forms.DialogResult.OK) {
				if (MessageBox.Show( this, "Please CONFIRM the DELETE ALL action", "Confirm Delete AGAIN", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 ) == System.Windows.Forms.DialogResult.Yes) {
					BaseSqlAdapter sqla = this.GetSqlAdapter<SqlAdapter>();
					sqla.StartSession().DeleteAction.ExecuteDelete( sqla.Config.GetDatabaseSchema( this.host ).Root.Name, "/", new string[] { }, false, null );
					Schema schema = host.Resolve( SchemaReference ) as Schema;
					XmlFileDb tempDb = GetFileDb( schema );
					sqla.InsertDeep( CPathExpression.Compile( "/" ), tempDb );
					sqla.Dispose();
				}
			}
		} // DeleteAllButton_Click

		/// <summary>
		/// Returns every non-primitive field, in any complex type of the schema, whose type is
		/// ctypeToFind. Each one becomes a Parent_&lt;type&gt;_&lt;field&gt; column of
		/// ctypeToFind's table.
		/// </summary>
		private List<Schema.ElementField> FindTableReferences( Schema.ComplexType ctypeToFind ) {
			List<Schema.ElementField> list = new List<Schema.ElementField>();
			FindTableReferences( list, ctypeToFind.OwnerSchema, ctypeToFind );
			return list;
		}
		private void FindTableReferences( List<Schema.ElementField> list, Schema schema, Schema.ComplexType ctypeToFind ) {
			foreach (Schema.ComplexType ctype in schema.ElementDefinitions.Values) {
				foreach (Schema.ElementField field in ctype.Fields.Values) {
					if (field.IsTypePrimitive == false) {
						if (field.ComplexType == ctypeToFind.Name) {
							if (!list.Contains( field )) {
								list.Add( field );
							}
						}
					}
				}
			}
		} // FindTableReferences

		/// <summary>
		/// Collects every path from the schema root down to a field of type ctypeToFind; callers
		/// use the first one as the base for resolving foreign links.
		/// </summary>
		private void FindTableParents( List<String> list, Schema.ComplexType ctypeToFind ) {
			FindTableParents( list, "", ctypeToFind.OwnerSchema.Root, ctypeToFind );
		}
		/// <summary>
		/// Depth-first walk that builds paths from field names. Example: if the root has a field
		/// Orders of type Order, and Order has Lines of type Line, a search for Line yields
		/// /Orders/Lines. The walk does not descend through a field whose /name/ already appears in
		/// the path, or whose type is its own parent type. It stops past 2000 characters, and a
		/// field that names a missing type throws.
		/// </summary>
		private void FindTableParents( List<string> list, string path, Schema.ComplexType ctype, Schema.ComplexType ctypeToFind ) {
			if (path.Length > 2000) {
				// We must be in an infinite loop. Break away.
				return;
			}
			foreach (Schema.ElementField field in ctype.Fields.Values) {
				if (field.IsTypePrimitive == false) {
					bool circular = false;
					if (path.Contains( "/" + field.Name + "/" )) {
						circular = true;
					}
					if (field.ComplexType == ctypeToFind.Name) {
						list.Add( (path + "/" + field.Name) );
					}
					if (!circular && field.ComplexType != field.Parent.Name) {
						Schema.ComplexType newCtype = ctype.OwnerSchema.FindElement( field.ComplexType );
						if (newCtype == null) {
							throw new ApplicationException( "The complex type of field " + field.Name + " in " + ctype.Name + " is of type " + field.ComplexType + " which cannot be found" );
						}
						FindTableParents( list, (path + "/" + field.Name), newCtype, ctypeToFind );
					}
				}
			}
		} // FindTableParents

		/// <summary>
		/// Appends an FKeyInfo saying that fieldName of ctype links to foreignTable.
		/// </summary>
		private void AddForeignKey( List<FKeyInfo> fkeys, Schema.ComplexType ctype, string fieldName, string foreignTable ) {
			FKeyInfo info = new FKeyInfo();
			info.CType = ctype;
			info.Field = fieldName;
			info.ForeignTable = foreignTable;
			fkeys.Add( info );
		} // AddForeignKey

		// start as top of table
		void ConstructPathsByField( Hashtable pathsByField, string parentPath, Schema.ComplexType ctype, Hashtable pathsByFieldByPath, Schema dbSchema, string dbSchemaRoot) {
			// Resolves each primitive foreign-link field of ctype to an absolute path and stores
			// it, as a foreign-link field string, in pathsByField under the field name. Links
			// starting with $db are resolved against dbSchema and dbSchemaRoot, and links with any
			// other $ variable are skipped. A failure on one field is reported, and the remaining
			// fields are still processed.
			List<string> idxPaths = new List<string>();
			Hashtable pathCache = pathsByField;
			FindTableParents( idxPaths, ctype );
			Hashtable myChildPaths = new Hashtable();
			foreach (Schema.ElementField field in ctype.Fields.Values) {
				try {
					if (field.IsTypePrimitive) {
						if (!string.IsNullOrEmpty( field.ForeignLink )) {
							CPathExpression path;
							Schema.ComplexType foreignType;
							Schema foreignSchema = ctype.OwnerSchema;
							string rootName = ctype.OwnerSchema.Root.Name;
							string foreignLink = field.ForeignLink;
							if (foreignLink.StartsWith( "$db" )) {
								foreignLink = foreignLink.Substring( "$db".Length );
								foreignSchema = dbSchema;
								rootName = dbSchemaRoot;
							}
							if (foreignLink.Contains( "$" )) {
								// Skip querying the table foreign keys because a named path is being used, and we don't have whatever variable is being named.
								continue;
							}

							// Relative links are resolved against parentPath, with each leading
							// ../ removing one item from it. A ../ with no item left to remove
							// throws, and that error is reported for this field.
							if (foreignLink.Contains( ".." )) {
								CPathExpression myPath = CPathExpression.Compile( parentPath );
								string addPath = foreignLink;
								while (addPath.StartsWith( "../" )) {
									if (myPath.Path.Length == 0) {
										throw new ApplicationException( "The field '" + field.Name + "' in type '" + ctype.Name + "' has a relative foreign link path, but this is not allowed because the type is not part of the main data model" );
									}
									myPath.RemoveLastPathItem();
									addPath = addPath.Substring( 3 );
								}
								addPath = myPath.ToString() + "/" + addPath;
								path = CPathExpression.Compile( addPath );
							} else {
								// Other links are resolved by GetForeignLinkTable, starting from
								// the first root path to ctype, or from / when ctype cannot be
								// reached from the root. A parse failure is traced and leaves the
								// field unresolved.
								try {
									field.GetForeignLinkTable( null, null, (idxPaths.Count == 0) ? "/" : idxPaths[0], myChildPaths, null, null, out path, out foreignType, foreignSchema, rootName, null, true, null );
								} catch(Exception ex) {
									host.DebugTrace("SqlDbAdmin","Error parsing foreign link " + ex.Message + "\r\n" + ex.ToString());
									path = null;
								}
							}
							if (path != null) {
								pathCache[field.Name] = Schema.MakeForeignLinkField( "", path.ToString( false ) );
							}
						}
					}
				} catch (Exception ex) {
					host.ReportError( this, "Construct Paths by Field", "Error Processing Field", "Unable to process the foreign link for field " + field.Name + " of " + field.Parent.Name + ": " + ex.Message, true, null );
				}
			}
		} // ConstructPathsByField




		private void AddWarning( List<string> list, string action, Exception ex ) {
		}

		/// <summary>
		/// Adds TablePrefix to a table or object name; with the prefix App_, Order becomes
		/// App_Order.
		/// </summary>
		private string GetTableName( string table ) {
			return TablePrefix + table;
		}

		/// <summary>
		/// Builds the table model for a schema. It adds an Enum_ table for each restriction and a
		/// table for each complex type, with its parent, foreign-link and blob columns, keys and
		/// indexes. It then adds _CelSystem, _SessionInfo and the __PX path index tables.
		/// forceCreateDateToNow picks the newest index layout instead of the one that matches the
		/// schema's CreateDate.
		/// </summary>
		internal DatabaseDef SchemaToDatabaseDef( Schema schema, bool forceCreateDateToNow ) {
			DatabaseDef ddef = new DatabaseDef();
			ddef.Owner = this;
			if (schema.Root != null) {
				ddef.RootTable = schema.Root.Name;
			}
			foreach (Schema.RestrictionDef rdef in schema.RestrictionDefinitions.Values) {
				TableDef tdef = new TableDef();
				tdef.Name = GetTableName( "Enum_" + rdef.ID );
				tdef.Fields.Add( new TableDef.FieldDef( "EntryID", "nvarchar(255)", false, typeof( String ), null ) );
				tdef.Fields.Add( new TableDef.FieldDef( "Title", "ntext", true, typeof( String ), null ) );
				tdef.Fields.Add( new TableDef.FieldDef( "Position", "int", true, typeof( Int32 ), null ) );
				tdef.Indices.Add( new TableDef.IndexDef( GetTableName( "IDX_PRIMARY" ), false, "EntryID", true ) );
				tdef.Indices.Add( new TableDef.IndexDef( GetTableName( "IDX_SORT" ), false, "Position", true ) );

				// Enum tables are refilled from the restriction's entries whenever they are added
				// or updated.
				tdef.DefaultContents = new List<Hashtable>();
				foreach (Schema.EnumeratorDef ed in rdef
					.Enumeration) {
						Hashtable h = new Hashtable();
						h["EntryID"] = ed.ID;
						h["Title"] = Radeo.Utilities.Utility.ToString( ed.Title );
						h["Position"] = ed.SortValue;
						tdef.DefaultContents.Add( h );
				}
				ddef.Tables.Add( tdef );
			}
			Hashtable pathsByFieldByPath = new Hashtable();

			foreach (Schema.ComplexType ctype in schema.ElementDefinitions.Values) {
				List<string> idxPaths = new List<string>();
				FindTableParents( idxPaths, ctype );

				TableDef tdef = new TableDef();
				tdef.OrgCType = ctype;
				tdef.Name = GetTableName( ctype.Name );
				Hashtable pathsByField = new Hashtable();
				// Fields are read in GetSortedFields order, and primitive fields become nullable
				// columns of the mapped SQL type.
				foreach (Schema.ElementField field in ctype.GetSortedFields()) {
					if (field.IsTypePrimitive) {
						string type = BaseSqlAdapter.ClrToSqlType( field.PrimitiveDataType );
						if (field.SpecialField == Schema.ElementField.SpecialFieldOptions.Document || field.SpecialField == Schema.ElementField.SpecialFieldOptions.Page || field.SpecialField == Schema.ElementField.SpecialFieldOptions.Script) {
							type = "ntext";
						}
						if (field.SpecialField == Schema.ElementField.SpecialFieldOptions.Image || field.SpecialField == Schema.ElementField.SpecialFieldOptions.Blob) {
							type = "nvarchar(255)";
						}
						if (!string.IsNullOrEmpty( field.ForeignLink )) {
							type = "nvarchar(1024)"; // because we are going to store the RELATIVE(MaxFieldTypeSize) value
						}
						TableDef.FieldDef fdef = new TableDef.FieldDef();
						fdef.Name = field.Name;
						fdef.Type = type;
						fdef.OriginalType = field.PrimitiveDataType;
						fdef.OriginalField = field;
						fdef.IsNullable = true;
						tdef.Fields.Add( fdef );
					} else if (field.Name.Length > MaxFieldTypeSize && MaxFieldTypeSize != 32) {
						throw new ApplicationException( "The field '" + field.Name + "' in " + ctype.Name + " has a name that is too large. Type names must be less than " + MaxFieldTypeSize.ToString() + " characters." );
					}
					// A foreign-link field gets an extra int column that holds the linked row's
					// _RecID. The foreign key to that table's _RecID is added only when the link
					// resolves.
					if (!string.IsNullOrEmpty( field.ForeignLink )) {
						string path = null;
						if (idxPaths.Count > 0) {
							path = idxPaths[0];
						} else {
							path = "/";
						}
						// Fills pathsByField with the resolved links of this type's fields,
						// so that GetForeignLinkTable below receives the other fields' paths.
						ConstructPathsByField( pathsByField, path, field.Parent, pathsByFieldByPath, ctype.OwnerSchema, ctype.OwnerSchema.Root.Name );
						pathsByFieldByPath[path] = pathsByField;

						CPathExpression path2;
						Schema.ComplexType foreignType;
						try {
							field.GetForeignLinkTable( null, null, path, pathsByField, null, null, out path2, out foreignType, schema, schema.Root.Name, null, true, null );
						}
						catch (Exception ex) {
							host.DebugTrace( "SqlDbAdmin", "The foreign link syntax for '" + field.Name + "' of type '" + ctype.Name + "' is invalid: " + ex.Message );
							path2 = null;
							foreignType = null;
						}
						if (path2 != null) {
							pathsByField[field.Name] = path2.ToString();
						}
						tdef.Fields.Add( new TableDef.FieldDef( field.Name + ForeignTableLinkFieldSuffix, "int", true, typeof( Int32 ), null ) );
						if (foreignType != null) {
							tdef.Constraints.Add( new TableDef.ConstraintDef( TablePrefix + "FK_" + tdef.Name + "_" + field.Name + ForeignTableLinkFieldSuffix, field.Name + ForeignTableLinkFieldSuffix, GetTableName( foreignType.Name ), "_RecID" ) );
						}
					}
					// Image and Blob fields also get a __BLOB ntext column next to their
					// nvarchar(255) value.
					if (field.SpecialField == Schema.ElementField.SpecialFieldOptions.Image || field.SpecialField == Schema.ElementField.SpecialFieldOptions.Blob) {
						tdef.Fields.Add( new TableDef.FieldDef( field.Name + BlobFieldSuffix, "ntext", true, typeof( string ), null ) );
					}
				}
				List<Schema.ElementField> otherTables = FindTableReferences( ctype );
				foreach (Schema.ElementField field in otherTables) {
					string colName = "Parent_" + field.Parent.Name + "_" + field.Name;
					tdef.Fields.Add( new TableDef.FieldDef( colName, "int", true, typeof( Int32 ), null ) );
					// A non-sequence parent link allows at most one row per parent through that
					// field. With CASE support this is a computed column under a UNIQUE
					// constraint. Its value is the parent id, or a value derived from the row's
					// own _RecID when there is no parent, so only rows that have a parent are
					// restricted.
					if (!field.Sequence) {
						if (this.Adapter.GetSupportedFeatures().SupportsCaseInSelect) {
							TableDef.FieldDef fieldDef = new TableDef.FieldDef( "UNQ_" + colName, null, true, typeof( Int32 ), null );
							fieldDef.Clustered = false;
							fieldDef.Calculation = "CASE WHEN [" + colName + "] IS NULL THEN (_RecID+10000000) ELSE [" + colName + "]";
							tdef.Fields.Add( fieldDef );
							TableDef.ConstraintDef cdef = new TableDef.ConstraintDef( TablePrefix + "UQ_UNQ_" + colName, "UNQ_" + colName, "UNIQUE" );
							cdef.Enabled = true;
							tdef.Constraints.Add( cdef );
						} else {
							TableDef.FieldDef fieldDef = new TableDef.FieldDef( "UNQ_" + colName, "int", true, typeof( Int32 ), null );
							fieldDef.Clustered = false;
							tdef.Fields.Add( fieldDef );
						}
					}

					string relName = colName;
					string foreignTableRelName = field.Parent.Name;
					string constraintName = TablePrefix + "FK_" + relName + "_" + foreignTableRelName;
					// Foreign key names over 120 characters are shortened: Parent_ is dropped, the
					// prefix shared with the parent type name is cut off, and X_ is put in front.
					// Example: Parent_Order_Lines with parent Order becomes X__Lines. A name still
					// over 125 characters throws.
					if (constraintName.Length > 120) {
						// tell sql server we are using a unique name for it
						relName = relName.Substring( "Parent_".Length );

						// Identify the common foreign table name and use that to rename the field instead of the table
						StringBuilder sb = new StringBuilder();
						for (int i = 0; i < Math.Min( relName.Length, foreignTableRelName.Length ); i++) {
							if (relName[i] == foreignTableRelName[i]) {
								sb.Append( relName[i] );
							} else {
								break;
							}
						}
						// Always start the name with X_ to prevent possible name collisions
						relName = "X_" + relName.Substring( sb.ToString().Length );

						constraintName = TablePrefix + "FK_" + relName + "_" + foreignTableRelName;
						if (constraintName.Length > 125) {
							throw new ApplicationException( "The fully qualified field name " + colName + " is too large. It must not exceed 128 characters." );
						}
					}
					tdef.Constraints.Add( new TableDef.ConstraintDef( constraintName, colName, GetTableName( field.Parent.Name ), "_RecID" ) );
				}

				// _RecID is the primary key. For non-root types it is an identity column, while
				// the root's is a plain non-null column, because the root row is inserted with
				// _RecID -1.
				TableDef.FieldDef rec = new TableDef.FieldDef( "_RecID", "int", true, typeof( Int32 ), null );
				TableDef.ConstraintDef cdef2 = new TableDef.ConstraintDef( TablePrefix + "PK_" + tdef.Name, "_RecID", "PRIMARY KEY" );
				cdef2.Enabled = true;
				tdef.Constraints.Add( cdef2 );
				rec.Clustered = false;
				if (ctype != ctype.OwnerSchema.Root) {
					rec.Identity = true;
				} else {
					rec.IsNullable = false;
				}
				tdef.Fields.Add( rec );

				// When a stored schema's model is built by its date and the current one with
				// forceCreateDateToNow, the diff moves an older database to the newest index
				// layout.
				DateTime connectDate = schema.CreateDate == null ? DateTime.Now : DateParse( schema.CreateDate );

				if (forceCreateDateToNow) {
					connectDate = DateTime.Now;
				}
				List<string> indices = new List<string>();

				// Schemas created after a fixed cutoff put the primary key field first in
				// IDX_PRIMARY, and older ones put it last, after the parent columns. A schema
				// created exactly at the cutoff gets neither.
				if (connectDate > new DateTime( 2012, 7, 24, 22, 09, 0)) {
					indices.Add( ctype.PrimaryKey.Field1 );
				}

				// Do not change the order of these added indices
				// They must be added in the same order because they are stored as a key in the database for record mapping
				foreach (Schema.ElementField field in otherTables) {
					string colName = "Parent_" + field.Parent.Name + "_" + field.Name;
					indices.Add( colName );
				}
				if (connectDate < new DateTime( 2012, 7, 24, 22, 09, 0)) {
					indices.Add( ctype.PrimaryKey.Field1 );
				}
				// IDX_PRIMARY is unique over the parent columns plus the type's primary key field.
				tdef.Indices.Add( new TableDef.IndexDef( tdef, GetTableName( "IDX_PRIMARY" ), false, indices.ToArray(), true, true ) );
				if (ctype.Name != "Database") {
					// Schemas older than a second cutoff also get a non-unique IDX_ID on the
					// primary key field, except for a type named Database.
					if (connectDate < new DateTime( 2012, 1, 9, 10, 45, 0 )) {
						indices.Clear();
						indices.Add( ctype.PrimaryKey.Field1 );
						tdef.Indices.Add( new TableDef.IndexDef( tdef, GetTableName( "IDX_ID" ), false, indices.ToArray(), true, false ) );
					}
				}

				// add other primary name indices
				if (ctype.Keys != null) {
					// Each key gets an index over all parent columns followed by its up to five
					// key fields, named IDX_KEY_ plus _field for each field. Unused key slots are
					// null and are skipped by the IndexDef constructor. Example: key fields Code
					// and Year give IDX_KEY__Code_Year.
					foreach (Schema.ComplexType.KeyFieldConfig field in ctype.Keys) {
						List<string> cols = new List<string>();
						foreach (Schema.ElementField field2 in otherTables) {
							string colName = "Parent_" + field2.Parent.Name + "_" + field2.Name;
							cols.Add( colName );
						}

						string suffix = "KEY_";
						string[] moreCols = new string[] { field.Field1, field.Field2, field.Field3, field.Field4, field.Field5 };
						foreach (string col in moreCols) {
							if (!string.IsNullOrEmpty( col )) {
								suffix += "_" + col;
							}
						}

						cols.AddRange( moreCols );
						moreCols = cols.ToArray();

						TableDef.IndexDef idef = new TableDef.IndexDef( tdef, GetTableName( "IDX_" + suffix ), false, moreCols, true, field.Unique );
						tdef.Indices.Add( idef );
					}
				}
				// A default sort adds a clustered IDX_DEFAULTSORT, plus one index per parent
				// relation on the parent column followed by the sort columns. The sort columns are
				// cloned, so the index does not hold the schema's own SortColumn objects.
				if (ctype.DefaultSort != null && ctype.DefaultSort.Length > 0) {
					TableDef.IndexDef cidx = new TableDef.IndexDef( GetTableName( "IDX_DEFAULTSORT" ), true );
					foreach (SortColumn col in ctype.DefaultSort) {
						cidx.Fields.Add( (SortColumn)col.Clone() );
					}
					tdef.Indices.Add( cidx);

					foreach (Schema.ElementField field in otherTables) {
						string colName = "Parent_" + field.Parent.Name + "_" + field.Name;
						TableDef.IndexDef idx = new TableDef.IndexDef( GetTableName( "IDX_DEFAULTSORT_" ) + colName, false );
						idx.Fields.Add( new SortColumn( colName, true ) );
						foreach(SortColumn col in ctype.DefaultSort) {
							idx.Fields.Add((SortColumn)col.Clone());
						}
						tdef.Indices.Add( idx);
					}
				}

				// The root table gets one default row with primary key -1 and _RecID -1.
				if (ctype.Name == ctype.OwnerSchema.Root.Name) {
					// add a record for the root complextype
					Hashtable h = new Hashtable();
					h[ctype.PrimaryKey.Field1] = "-1";
					h["_RecID"] = -1;
					tdef.DefaultContents = new List<Hashtable>();
					tdef.DefaultContents.Add( h );
				}

				ddef.Tables.Add( tdef );
			}

			// System tables are added only when the schema has complex types.
			if (schema.ElementDefinitions.Count > 0) {
				TableDef cdef = new TableDef();
				cdef.Name = GetTableName( "_CelSystem" );
				cdef.Fields.Add( new TableDef.FieldDef( "SchemaXml", "ntext", true, typeof( String ), null ) );
				cdef.Fields.Add( new TableDef.FieldDef( "SchemaVersion", "ntext", true, typeof( String ), null ) );
				cdef.DefaultContents = new List<Hashtable>();
				Hashtable h = new Hashtable();
				cdef.DefaultContents.Add( h );
				// The schema is serialized through a temp file and stored base64 encoded.
				// CheckForUpgrades reads it back and also accepts plain XML that starts with <.
				string tempFile = host.GetTempFileName();
				host.WriteObjectAsXml( true, tempFile, schema );
				byte[] schemaBytes = System.IO.File.ReadAllBytes( tempFile );
				System.IO.File.Delete( tempFile );
				string schemaBase64 = Convert.ToBase64String( schemaBytes );
				h["SchemaXml"] = schemaBase64;
				h["SchemaVersion"] = schema.Version;
				ddef.Tables.Add( cdef );

				TableDef sdef = new TableDef();
				sdef.Name = GetTableName( "_SessionInfo" );
				sdef.Fields.Add( new TableDef.FieldDef( "SessionID", "nvarchar(255)", false, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "TimeoutDays", "int", true, typeof( Int32 ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "TimeoutMins", "int", true, typeof( Int32 ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "TimeoutHours", "int", true, typeof( Int32 ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "Expires", "datetime", true, typeof( DateTime ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "DomainID", "nvarchar(255)", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "CultureID", "nvarchar(255)", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "UserName", "nvarchar(255)", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "Password", "nvarchar(255)", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "BlobData", "ntext", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "LastSyncTime", "datetime", true, typeof( DateTime ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "PendingActionActionID", "nvarchar(1024)", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "PendingActionTitle", "nvarchar(512)", true, typeof( string ), null ) );
				// The width of PendingActionFocusPath depends on the schema's CreateDate relative
				// to a fixed cutoff: nvarchar(512) before it and nvarchar(3999) after.
				if (DateParse( schema.CreateDate ) < new DateTime( 2012, 3, 27, 9, 29, 0 ) ) {
					sdef.Fields.Add( new TableDef.FieldDef( "PendingActionFocusPath", "nvarchar(512)", true, typeof( string ), null ) );
				} else {
					sdef.Fields.Add( new TableDef.FieldDef( "PendingActionFocusPath", "nvarchar(3999)", true, typeof( string ), null ) );
				}
				sdef.Fields.Add( new TableDef.FieldDef( "PendingActionFocusSource", "nvarchar(512)", true, typeof( string ), null ) );
				sdef.Fields.Add( new TableDef.FieldDef( "PendingActionFrom", "nvarchar(3999)", true, typeof( string ), null ) );
				sdef.Indices.Add( new TableDef.IndexDef( "SES_IDX_1", true, "SessionID", true ) );
				sdef.Indices.Add( new TableDef.IndexDef( "SES_IDX_2", false, "UserName", true ) );
				ddef.Tables.Add( sdef );
				CreatePathIndexTables( schema, ddef, forceCreateDateToNow );
			}
			return ddef;
		} // SchemaToDatabaseDef


		/// <summary>
		/// Adds a &lt;table&gt;__PX table for each complex type. Each row holds Parent, NodeRecID,
		/// Size, a Flag, and PathItemsPerIndexRow pairs of an F name column and a K
		/// uniqueidentifier column, with an identity ID as the primary key. With the value 6, the
		/// main index covers Parent plus F0,K0 through F5,K5, which is 13 columns and within the
		/// 16-column cap of IndexDef.
		/// </summary>
		private void CreatePathIndexTables( Schema schema, DatabaseDef ddef, bool forceCreateDateToNow ) {
			foreach (Schema.ComplexType ctype in schema.ElementDefinitions.Values) {
				DateTime createDate = DateParse( schema.CreateDate );
				TableDef tdef = new TableDef();
				tdef.Name = GetTableName( ctype.Name ) + "__PX";
				tdef.OrgCType = ctype;
				List<string> bigInds = new List<string>();
				List<string> smallInds = new List<string>();


				bigInds.Add( "Parent" );
				smallInds.Add( "Parent" );
				for (int i = 0; i < SqlDbAdmin.PathItemsPerIndexRow; i++) {
					tdef.Fields.Add( new TableDef.FieldDef( "F" + i.ToString(), "nvarchar(" + MaxFieldTypeSize.ToString() + ")", true, typeof( String ), null ) );
					tdef.Fields.Add( new TableDef.FieldDef( "K" + i.ToString(), "uniqueidentifier", true, typeof( String ), null ) );
					bigInds.Add( "F" + i.ToString() );
					bigInds.Add( "K" + i.ToString() );
					smallInds.Add( "F" + i.ToString() );
					smallInds.Add( "K" + i.ToString() );
				}
				TableDef.FieldDef pathIdx = new TableDef.FieldDef( "ID", "int", true, typeof( Int32 ), null );
				pathIdx.Identity = true;
				pathIdx.Clustered = false;
				tdef.Fields.Add( pathIdx );
				TableDef.FieldDef pathFlag = new TableDef.FieldDef( "Flag", "bit", false, typeof( bool ), null );
				pathFlag.Identity = false;
				pathFlag.Clustered = false;
				tdef.Fields.Add( pathFlag );
				tdef.Indices.Add( new TableDef.IndexDef( tdef, this.TablePrefix + "_" + tdef.Name + "_FLAG_IDX", false, new string[] { "Flag" }, true, false ) );
				TableDef.ConstraintDef cdef = new TableDef.ConstraintDef( TablePrefix + "PK_" + tdef.Name, "ID", "PRIMARY KEY" );
				cdef.Enabled = true;
				tdef.Constraints.Add( cdef );

				tdef.Fields.Add( new TableDef.FieldDef( "Parent", "int", false, typeof( Int32 ), null ) );
				tdef.Fields.Add( new TableDef.FieldDef( "NodeRecID", "int", false, typeof( Int32 ), null ) );
				tdef.Fields.Add( new TableDef.FieldDef( "Size", "int", false, typeof( Int32 ), null ) );


				tdef.Indices.Add( new TableDef.IndexDef( tdef, this.TablePrefix + "_" + tdef.Name + "_IDX", false, smallInds.ToArray(), true, false ) );

				smallInds.Clear();
				smallInds.Add( "NodeRecID" );
				// The NodeRecID index exists only for schemas created after a fixed cutoff.
				if (createDate > new DateTime( 2012, 3, 26, 17, 11, 0)) {
					tdef.Indices.Add( new TableDef.IndexDef( tdef, this.TablePrefix + "_" + tdef.Name + "_NRIDX", false, smallInds.ToArray(), true, false ) );
				}
				ddef.Tables.Add( tdef );
			}
		} // CreatePathIndexTables


		/// <summary>
		/// Removes semicolons, the connection string's key separator, from a value; null stays
		/// null.
		/// </summary>
		string ConSSafe(string str) {
			if (str == null) {
				return null;
			}
			return str.Replace( ";", "" );
		}

		/// <summary>
		/// Doubles every double quote so the name can sit inside quotes in DROP DATABASE and CREATE
		/// DATABASE; null becomes empty.
		/// </summary>
		string QuoteDbName( string name ) {
			return (name ?? "").Replace( "\"", "\"\"" );
		}

		/// <summary>
		/// Opens a connection to DbName on Server using the fields, or using userSettings when
		/// OverrideDefaults is set. Credentials are added when a user name is given, and the
		/// adapter's connection setup runs before the connection is returned.
		/// </summary>
		IDbConnection GetConnection() {
			string conStr = "Server=" + ConSSafe(Server) + ";Database=" + ConSSafe(DbName) + ";Trusted_Connection=" + ConSSafe(TrustedConnection.ToString()) + (ConSSafe(UserName) != "" ? (";uid=" + ConSSafe(UserName) + ";pwd=" + ConSSafe(Password)) : "");
			if (userSettings.OverrideDefaults) {
				conStr = "Server=" + ConSSafe(userSettings.Server) + ";Database=" + ConSSafe(userSettings.Database) + ";Trusted_Connection=" + ConSSafe(userSettings.UseExistingLogin.ToString()) + (ConSSafe(userSettings.UserID) != "" ? (";User ID=" + ConSSafe(userSettings.UserID) + ";Password=" + ConSSafe(userSettings.Password)) : "");
			}
			
			IDbConnection conn = new SqlConnection( conStr );
			
			conn.Open();
			Adapter.RunConnectionInitialization( conn );
			return conn;
		}

		/// <summary>
		/// After two confirmations, connects to the server without a database, then optionally
		/// drops DbName and optionally creates it, as the two check boxes say. The drop runs before
		/// the create, so checking both recreates an empty database. A failure is reported with the
		/// step that was running, and the connection is closed.
		/// </summary>
		private void CreateDbButton_Click( object sender, EventArgs e ) {
			bool deleteAll = false;
			if (MessageBox.Show( this, "Delete ALL records from the database?", "Confirm Delete", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 ) == System.Windows.Forms.DialogResult.OK) {
				if (MessageBox.Show( this, "Please CONFIRM the DELETE ALL action", "Confirm Delete AGAIN", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 ) == System.Windows.Forms.DialogResult.Yes) {
					deleteAll = true;
				}
			}
			if (deleteAll == false) {
				return;
			}
			string step = "Connecting to database";
			string dbName = userSettings.OverrideDefaults ? userSettings.Database : DbName;
			SqlConnection conn = null;
			try {
				// The empty entry between the two semicolons leaves the Database key out, so
				// DbName can be dropped or created over this connection.
				string conStr = "Server=" + Server + ";;Trusted_Connection=" + TrustedConnection.ToString() + (UserName != "" ? (";uid=" + UserName + ";pwd=" + Password) : "");
				if (userSettings.OverrideDefaults) {
					conStr = "Server=" + userSettings.Server + ";;Trusted_Connection=" + userSettings.UseExistingLogin.ToString() + (userSettings.UserID != "" ? (";User ID=" + userSettings.UserID + ";Password=" + userSettings.Password) : "");
				}
				
				conn = new SqlConnection( conStr );
				conn.Open();
				Adapter.RunConnectionInitialization( conn );
				IDbCommand cmd = null;
				string sql = null;
				if (recreateDbCheck.Checked) {
					step = "Dropping database";
					sql = string.Format( "DROP DATABASE \"{0}\"", QuoteDbName( dbName ) );
					cmd = new SqlCommand( sql, conn );
					if (this.Adapter.GetSupportedFeatures().SupportsTimeout) {
						cmd.CommandTimeout = UpgradeCommandTimeout;
					}
					cmd.ExecuteNonQuery();
				}
				if (createDbCheck.Checked) {
					step = "Creating database on server";
					sql = string.Format( "CREATE DATABASE \"{0}\"", QuoteDbName( dbName ) );
					cmd = new SqlCommand( sql, conn );
					cmd.ExecuteNonQuery();
				}
				conn.Close();
			}
			catch (Exception ex) {
				host.ReportError( this, "Creating Database", step, "Error " + step + ": " + ex.Message, ex.ToString() );
				if (conn != null) {
					conn.Close();
				}
			}
		} // CreateDbButton_Click


		/// <summary>
		/// Creates an empty in-memory XML database for the schema, with locking, permission checks,
		/// updates and events switched off, and inserts a new root so data can be copied in under
		/// /.
		/// </summary>
		private XmlFileDb GetFileDb( Schema schema ) {
			XmlFileDb tempDb = new XmlFileDb();
			tempDb.Locking = false;
			tempDb.host = host;
			tempDb.CheckPermissions = false;
			tempDb.FireUpdates = false;
			tempDb.FireEvents = false;
			tempDb.Clear();
			tempDb.DatabaseSchema = schema;
			tempDb.RootType = schema.Root.Name;
			tempDb.NewFile( true );
			tempDb.OnLoadComplete( host );
			tempDb.InsertNewRoot();
			return tempDb;
		} // GetFileDb

		/// <summary>
		/// Loads the XML file into a temporary file database, then inserts its whole tree from /
		/// into the SQL database. A failed open becomes an ApplicationException that carries the
		/// cause.
		/// </summary>
		private void UploadDatabase(string filename ) {
			Schema schema = host.Resolve( SchemaReference ) as Schema;
			XmlFileDb tempDb = GetFileDb( schema );
			try {
				if (tempDb.OpenMoniker( filename, true ) == FileOpenResult.Failed) {
					throw new ApplicationException("Could not open file");
				}
			} catch (Exception ex) {
				throw new ApplicationException( "Unable to read file",ex );
			}

			BaseSqlAdapter sqla = this.GetSqlAdapter<SqlAdapter>();
			sqla.FireEvents = false;
			try {
				sqla.InsertDeep( CPathExpression.Compile( "/" ), tempDb );
			} finally {
				sqla.Dispose();
			}
			sqla.FireEvents = true;
			MessageBox.Show( this, "Database Upload Complete" );
		}

		/// <summary>
		/// Creates an adapter of type T set up for this panel's schema, prefix and connection, with
		/// events off. When OverrideDefaults is set, userSettings replaces the connection values.
		/// </summary>
		private BaseSqlAdapter GetSqlAdapter<T>() where T : BaseSqlAdapter, new() {
			Schema schema = host.Resolve( SchemaReference ) as Schema;
			BaseSqlAdapter sqla = new T();
			sqla.TablePrefix = TablePrefix;
			sqla.Config = new BaseSqlAdapter.Settings();
			sqla.Database = DbName;
			sqla.Config.DatabaseSchema = schema;
			sqla.Config.OriginalSchema = schema;
			sqla.Password = Password;
			sqla.Config.RootName = schema.Root.Name;
			sqla.Config.RootTypes = new BaseSqlAdapter.Settings.ComplexTypeReference[] { new BaseSqlAdapter.Settings.ComplexTypeReference( sqla.Config.RootName ) };
			sqla.Server = Server;
			sqla.UseExistingLogin = TrustedConnection;
			sqla.UserID = UserName;
			if (userSettings.OverrideDefaults) {
				sqla.Database = userSettings.Database;
				sqla.Password = userSettings.Password;
				sqla.Server = userSettings.Server;
				sqla.UseExistingLogin = userSettings.UseExistingLogin;
				sqla.UserID = userSettings.UserID;
			}
			sqla.UserControlled = false;
			sqla.FireEvents = false;
			sqla.OnLoadComplete( host );
			return sqla;
		} // GetSqlAdapter

		private void UploadDatabaseButton_Click( object sender, EventArgs e ) {
			OpenFileDialog openFile = new OpenFileDialog();
			openFile.Title = "Open Xml File";
			openFile.Filter = "All Files (*.*)|*.*";
			if (openFile.ShowDialog( this ) == DialogResult.OK) {
				string filename = openFile.FileName;
				UploadDatabase( filename );
			}
		}

		/// <summary>
		/// Reads the whole SQL data set from / into a temporary file database and saves it as XML;
		/// update validation is off, so the data is taken as it was read.
		/// </summary>
		private void DownloadDatabase(string filename) {
			Schema schema = host.Resolve( SchemaReference ) as Schema;

			XmlFileDb tempDb = GetFileDb( schema );
			tempDb.ValidateUpdates = false;
			BaseSqlAdapter sqla = this.GetSqlAdapter<SqlAdapter>();
			sqla.QueryDeep( CPathExpression.Compile( "/" ), tempDb );
			tempDb.Save( filename );
			sqla.Dispose();
		} // DownloadDatabase


		private void DownloadDbButton_Click( object sender, EventArgs e ) {
			SaveFileDialog saveFile = new SaveFileDialog();
			saveFile.Title = "Save Xml File";
			saveFile.Filter = "Xml Files (*.xml)|*.xml|All Files (*.*)|*.*";
			if (saveFile.ShowDialog( this ) == DialogResult.OK) {
				string filename = saveFile.FileName;
				DownloadDatabase( filename );
			}
		} // DownloadDbButton_Click



		#region ISupportsUserSettings Members

		[AppSharp.XAML.PropertyNonSerialized]
		public object UserSettings {
			// Created on demand, so the getter never returns null.
			get {
				if (userSettings == null) {
					userSettings = new SqlAdapterUserSettings();
				}
				return userSettings;
			}
			set {
				userSettings = (SqlAdapterUserSettings)value;
			}
		}

		[AppSharp.XAML.PropertyNonSerialized]
		public Type UserSettingsType {
			get { return typeof( SqlAdapterUserSettings ); }
		}

		#endregion

		/// <summary>
		/// Upgrades the database to schema at most once per instance, and a lock on the type allows
		/// only one check at a time across all instances. A SchemaVersion that differs from
		/// schema.Version, or any failure reading _CelSystem, leads to building, diffing and
		/// applying the upgrade. newDatabase is true when the read failed. Returns true when an
		/// upgrade ran, and closes conn once the null and doneUpgrade tests have passed.
		/// </summary>
		public bool CheckForUpgrades(IDbConnection conn, Schema schema, out bool newDatabase) {
			newDatabase = false;

			lock (typeof(SqlDbAdmin))
			{
				try
				{
					if (conn == null)
						return false;

					if (doneUpgrade)
						return false;

					bool retVal = false;

					IDataReader reader = null;

					bool recreate = false;
					bool dirty = false;

					try
					{
						IDbCommand cmd4 = Adapter.CreateCommand("select SchemaXml,SchemaVersion from " + GetTableName("_CelSystem"), conn);

						reader = cmd4.ExecuteReader();
						reader.Read();

						string schemaVersion = reader.IsDBNull(1) ? null : reader.GetString(1);
						if (schemaVersion != schema.Version)
						{
							dirty = true;
						}
					}
					catch
					{
						// Any failure while reading _CelSystem, such as the table not existing
						// yet or holding no row, is treated as a new database, with no stored schema.
						if (reader != null)
							reader.Close();
						reader = null;
						dirty = true;
						recreate = true;
						newDatabase = true;
					}

					try
					{
						if (dirty)
						{
							// The target model uses the newest index layout, whatever the schema's
							// own CreateDate is.
							DatabaseDef ddef = this.SchemaToDatabaseDef(schema, true);

							if (schema.ElementDefinitions.Count == 0)
								throw new ApplicationException("The schema file is corrupt");

							string tempName = null;

							bool plainXml = true;

							if (reader != null)
							{
								tempName = host.GetTempFileName();

								string data = reader.GetString(0);

								// Stored schema text that starts with < is plain XML; anything
								// else is taken as the base64 form that SchemaToDatabaseDef
								// writes.
								if (data != null && data[0] == '<')
								{
									File.WriteAllText(tempName, data);
								}
								else
								{
									plainXml = false;
									File.WriteAllBytes(tempName, Convert.FromBase64String(data));
								}
							}
							// With no stored schema, the previous model is built from a new empty
							// Schema object, so tables found only in the target are marked Add by
							// the diff.
							Schema previousSchema = new Schema();
							if (reader != null)
							{
								if (plainXml)
								{
									previousSchema = (Schema)host.ReadObjectXml(false, tempName, previousSchema);
								}
								else
								{
									previousSchema = (Schema)host.ReadObjectXml(true, tempName, previousSchema);
								}
								File.Delete(tempName);
							}

							DateTime connectDate = previousSchema.CreateDate == null ? DateTime.Now : DateParse(previousSchema.CreateDate);

							// The previous model keeps the layout chosen by the stored schema's
							// CreateDate, so layout differences show up as index changes.
							DatabaseDef ddef2 = this.SchemaToDatabaseDef(previousSchema, false);
							MaxFieldTypeSize = 50;
							ddef.CompareWith(recreate, ddef2);
							// Each Prune pass visits every table once, and a later table that
							// switches to SelectInto can mark an earlier table or its constraints
							// Update. The second pass applies the rules to those tables again.
							ddef.Prune();
							ddef.Prune(); // Weirdness, yes needed also.
							if (reader != null)
							{
								reader.Close();
							}
							// NewRoot alone triggers ApplyUpgrade, even when no table is left
							// after pruning.
							if (ddef.Tables.Count > 0 || ddef.NewRoot)
							{
								host.DebugTrace("SqlDbAdmin", "DATABASE UPGRADE REQUIRED. " + ddef.Tables.Count.ToString() + " Table(s) need updating.");
								retVal = true;
								ApplyUpgrade(conn, ddef);

								host.DebugTrace("SqlDbAdmin", "SUCCESS: DATABASE UPGRADE SUCCEEDED.");
							}
						}
					} finally {
						if (conn != null) {
							conn.Close();
						}
					}
					return retVal;
				}
				finally
				{
					// Set even when the check fails or returns early, so a failed upgrade is not
					// retried on this instance.
					doneUpgrade = true;
				}
			}
		} // CheckForUpgrades

		private void UpgradeDbButton_Click( object sender, EventArgs e ) {
			bool newDatabase;
			CheckForUpgrades( GetConnection(), host.Resolve( SchemaReference ) as Schema, out newDatabase );
		}

		protected override void Dispose( bool disposing ) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary>
		/// Designer layout. The buttons' Click handlers are wired here; CreateDbButton_Click reads
		/// createDbCheck and recreateDbCheck, and Prune reads deleteAllTables.
		/// </summary>
		private void InitializeComponent() {
			this.CreateDbButton = new System.Windows.Forms.Button();
			this.DownloadDbButton = new System.Windows.Forms.Button();
			this.UploadDatabaseButton = new System.Windows.Forms.Button();
			this.DeleteAllButton = new System.Windows.Forms.Button();
			this.createDbCheck = new System.Windows.Forms.CheckBox();
			this.recreateDbCheck = new System.Windows.Forms.CheckBox();
			this.deleteTablesCheck = new System.Windows.Forms.CheckBox();
			this.UpgradeDbButton = new System.Windows.Forms.Button();
			this.SqlOutputTextBox = new System.Windows.Forms.TextBox();
			this.deleteAllTables = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// CreateDbButton
			// 
			this.CreateDbButton.Location = new System.Drawing.Point( 8, 8 );
			this.CreateDbButton.Name = "CreateDbButton";
			this.CreateDbButton.Size = new System.Drawing.Size( 128, 32 );
			this.CreateDbButton.TabIndex = 0;
			this.CreateDbButton.Text = "Create Database";
			this.CreateDbButton.UseVisualStyleBackColor = true;
			this.CreateDbButton.Click += new System.EventHandler( this.CreateDbButton_Click );
			// 
			// DownloadDbButton
			// 
			this.DownloadDbButton.Location = new System.Drawing.Point( 8, 56 );
			this.DownloadDbButton.Name = "DownloadDbButton";
			this.DownloadDbButton.Size = new System.Drawing.Size( 128, 32 );
			this.DownloadDbButton.TabIndex = 0;
			this.DownloadDbButton.Text = "Download Database";
			this.DownloadDbButton.UseVisualStyleBackColor = true;
			this.DownloadDbButton.Click += new System.EventHandler( this.DownloadDbButton_Click );
			// 
			// UploadDatabaseButton
			// 
			this.UploadDatabaseButton.Location = new System.Drawing.Point( 8, 104 );
			this.UploadDatabaseButton.Name = "UploadDatabaseButton";
			this.UploadDatabaseButton.Size = new System.Drawing.Size( 128, 32 );
			this.UploadDatabaseButton.TabIndex = 0;
			this.UploadDatabaseButton.Text = "Upload Database";
			this.UploadDatabaseButton.UseVisualStyleBackColor = true;
			this.UploadDatabaseButton.Click += new System.EventHandler( this.UploadDatabaseButton_Click );
			// 
			// DeleteAllButton
			// 
			this.DeleteAllButton.Location = new System.Drawing.Point( 8, 160 );
			this.DeleteAllButton.Name = "DeleteAllButton";
			this.DeleteAllButton.Size = new System.Drawing.Size( 128, 32 );
			this.DeleteAllButton.TabIndex = 0;
			this.DeleteAllButton.Text = "Delete All";
			this.DeleteAllButton.UseVisualStyleBackColor = true;
			this.DeleteAllButton.Click += new System.EventHandler( this.DeleteAllButton_Click );
			// 
			// createDbCheck
			// 
			this.createDbCheck.AutoSize = true;
			this.createDbCheck.Location = new System.Drawing.Point( 144, 8 );
			this.createDbCheck.Name = "createDbCheck";
			this.createDbCheck.Size = new System.Drawing.Size( 106, 17 );
			this.createDbCheck.TabIndex = 1;
			this.createDbCheck.Text = "Create Database";
			this.createDbCheck.UseVisualStyleBackColor = true;
			// 
			// recreateDbCheck
			// 
			this.recreateDbCheck.AutoSize = true;
			this.recreateDbCheck.Location = new System.Drawing.Point( 144, 32 );
			this.recreateDbCheck.Name = "recreateDbCheck";
			this.recreateDbCheck.Size = new System.Drawing.Size( 120, 17 );
			this.recreateDbCheck.TabIndex = 1;
			this.recreateDbCheck.Text = "Drop Database First";
			this.recreateDbCheck.UseVisualStyleBackColor = true;
			// 
			// deleteTablesCheck
			// 
			this.deleteTablesCheck.AutoSize = true;
			this.deleteTablesCheck.Checked = true;
			this.deleteTablesCheck.CheckState = System.Windows.Forms.CheckState.Checked;
			this.deleteTablesCheck.Location = new System.Drawing.Point( 144, 56 );
			this.deleteTablesCheck.Name = "deleteTablesCheck";
			this.deleteTablesCheck.Size = new System.Drawing.Size( 92, 17 );
			this.deleteTablesCheck.TabIndex = 1;
			this.deleteTablesCheck.Text = "Delete Tables";
			this.deleteTablesCheck.UseVisualStyleBackColor = true;
			// 
			// UpgradeDbButton
			// 
			this.UpgradeDbButton.Location = new System.Drawing.Point( 8, 216 );
			this.UpgradeDbButton.Name = "UpgradeDbButton";
			this.UpgradeDbButton.Size = new System.Drawing.Size( 128, 32 );
			this.UpgradeDbButton.TabIndex = 0;
			this.UpgradeDbButton.Text = "Apply Upgrade";
			this.UpgradeDbButton.UseVisualStyleBackColor = true;
			this.UpgradeDbButton.Click += new System.EventHandler( this.UpgradeDbButton_Click );
			// 
			// SqlOutputTextBox
			// 
			this.SqlOutputTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.SqlOutputTextBox.Location = new System.Drawing.Point( 144, 80 );
			this.SqlOutputTextBox.Multiline = true;
			this.SqlOutputTextBox.Name = "SqlOutputTextBox";
			this.SqlOutputTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.SqlOutputTextBox.Size = new System.Drawing.Size( 584, 336 );
			this.SqlOutputTextBox.TabIndex = 2;
			// 
			// deleteAllTables
			// 
			this.deleteAllTables.AutoSize = true;
			this.deleteAllTables.Location = new System.Drawing.Point( 272, 56 );
			this.deleteAllTables.Name = "deleteAllTables";
			this.deleteAllTables.Size = new System.Drawing.Size( 106, 17 );
			this.deleteAllTables.TabIndex = 1;
			this.deleteAllTables.Text = "Delete All Tables";
			this.deleteAllTables.UseVisualStyleBackColor = true;
			// 
			// SqlDbAdmin
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add( this.SqlOutputTextBox );
			this.Controls.Add( this.deleteAllTables );
			this.Controls.Add( this.deleteTablesCheck );
			this.Controls.Add( this.recreateDbCheck );
			this.Controls.Add( this.createDbCheck );
			this.Controls.Add( this.UploadDatabaseButton );
			this.Controls.Add( this.DownloadDbButton );
			this.Controls.Add( this.UpgradeDbButton );
			this.Controls.Add( this.DeleteAllButton );
			this.Controls.Add( this.CreateDbButton );
			this.Name = "SqlDbAdmin";
			this.Size = new System.Drawing.Size( 731, 422 );
			this.Load += new System.EventHandler( this.SqlDbAdmin_Load );
			this.ResumeLayout( false );
			this.PerformLayout();
		}

		#endregion
	} // SqlDbAdmin
} // XmlDbAdapter
