/*
 * Defines the typed DataSet for one order: a bestellung table and three child tables. A shared
 * generic table class builds each table from the columns it is given, appends the hidden
 * bestellung_Id, and hands out the table's own row class through a factory delegate. To fill the
 * DataSet, a caller makes a row with the table's New...Row method, sets its columns and
 * bestellung_Id, and adds it. The bestellung row must be added before any child row that points at
 * it.
 */
using System;
using System.Data;

namespace Misadex.RotyreEDI
{
    /// <summary>
    /// Typed DataSet of a supplier order, in the form that xsd.exe gives nested elements: the hidden
    /// column bestellung_Id links the rows of the other tables to their bestellung row, so that
    /// WriteXml writes them inside it.
    /// </summary>
    public class xml_bestellung : DataSet
    {
        /// <summary>
        /// bestellung is added before the loop because each relation refers to its column. The
        /// relations are nested, so WriteXml puts the child rows inside their bestellung element,
        /// and the tests expect them after kundeid in this loop's order. Each relation is named
        /// after its child, such as bestellung_lieferanschrift.
        /// </summary>
        public xml_bestellung()
        {
            DataSetName = "xml_bestellung";
            Tables.Add(bestellung);
            foreach (DataTable child in new DataTable[] { bestellungdetails, lieferanschrift, bestellposition })
            {
                Tables.Add(child);
                // Adding a relation this way also adds constraints: bestellung_Id must be unique
                // in bestellung, and a child row's non-null bestellung_Id must match a bestellung
                // row, or adding that child row throws.
                Relations.Add(new DataRelation("bestellung_" + child.TableName,
                    bestellung.Columns["bestellung_Id"], child.Columns["bestellung_Id"]) { Nested = true });
            }
        }

        /// <summary>
        /// The tables come from property initializers, which run before the constructor body, so
        /// they already exist when it adds them to Tables.
        /// </summary>
        public bestellungDataTable bestellung { get; } = new bestellungDataTable();
        public bestellungdetailsDataTable bestellungdetails { get; } = new bestellungdetailsDataTable();
        public lieferanschriftDataTable lieferanschrift { get; } = new lieferanschriftDataTable();
        public bestellpositionDataTable bestellposition { get; } = new bestellpositionDataTable();

        public abstract class xml_bestellungDataTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            private readonly Func<DataRowBuilder, TRow> _newRow;

            /// <summary>
            /// Columns keep the order given, with bestellung_Id always last; a repeated column name
            /// would make Columns.Add throw.
            /// </summary>
            protected xml_bestellungDataTable(string name, Func<DataRowBuilder, TRow> newRow, params (string Name, Type Type)[] columns)
            {
                TableName = name;
                _newRow = newRow;
                foreach (var column in columns)
                {
                    Columns.Add(column.Name, column.Type);
                }
                // MappingType.Hidden keeps this key out of the XML, so only the nesting shows
                // which bestellung a row belongs to.
                Columns.Add(new DataColumn("bestellung_Id", typeof(int), null, MappingType.Hidden));
            }

            /// <summary>
            /// The unchecked cast holds because every row of this table comes from
            /// NewRowFromBuilder; an index outside Rows throws.
            /// </summary>
            public TRow this[int index] => (TRow)Rows[index];

            protected override Type GetRowType() => typeof(TRow);

            /// <summary>
            /// NewRow ends here, which lets each subclass's New...Row method cast its result to
            /// that table's row type.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => _newRow(builder);
        }

        public abstract class xml_bestellungRow : DataRow
        {
            protected xml_bestellungRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Like every typed getter here, it casts the raw value, so reading a column that was
            /// never set, and so holds DBNull, throws InvalidCastException.
            /// </summary>
            public int bestellung_Id { get => (int)this["bestellung_Id"]; set => this["bestellung_Id"] = value; }
        }

        public class bestellungDataTable : xml_bestellungDataTable<bestellungRow>
        {
            internal bestellungDataTable() : base("bestellung", b => new bestellungRow(b), ("kundeid", typeof(string)))
            {
            }

            /// <summary>
            /// The row is detached and appears in Rows only after AddbestellungRow.
            /// </summary>
            public bestellungRow NewbestellungRow() => (bestellungRow)NewRow();

            /// <summary>
            /// Throws when bestellung_Id repeats that of another bestellung row, through the unique
            /// constraint the relations add.
            /// </summary>
            public void AddbestellungRow(bestellungRow row) => Rows.Add(row);
        }

        public class bestellungRow : xml_bestellungRow
        {
            internal bestellungRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string kundeid { get => (string)this["kundeid"]; set => this["kundeid"] = value; }
        }

        public class bestellungdetailsDataTable : xml_bestellungDataTable<bestellungdetailsRow>
        {
            internal bestellungdetailsDataTable() : base("bestellungdetails", b => new bestellungdetailsRow(b),
                ("id", typeof(string)), ("datum_uhrzeit", typeof(DateTime)))
            {
            }

            public bestellungdetailsRow NewbestellungdetailsRow() => (bestellungdetailsRow)NewRow();

            public void AddbestellungdetailsRow(bestellungdetailsRow row) => Rows.Add(row);
        }

        public class bestellungdetailsRow : xml_bestellungRow
        {
            internal bestellungdetailsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string id { get => (string)this["id"]; set => this["id"] = value; }
            public DateTime datum_uhrzeit { get => (DateTime)this["datum_uhrzeit"]; set => this["datum_uhrzeit"] = value; }
        }

        public class lieferanschriftDataTable : xml_bestellungDataTable<lieferanschriftRow>
        {
            internal lieferanschriftDataTable() : base("lieferanschrift", b => new lieferanschriftRow(b),
                ("fiLieferadresse", typeof(string)), ("firma", typeof(string)), ("mitarbeiter", typeof(string)),
                ("strasse", typeof(string)), ("plz", typeof(string)), ("ort", typeof(string)), ("land", typeof(string)))
            {
            }

            public lieferanschriftRow NewlieferanschriftRow() => (lieferanschriftRow)NewRow();

            public void AddlieferanschriftRow(lieferanschriftRow row) => Rows.Add(row);
        }

        public class lieferanschriftRow : xml_bestellungRow
        {
            internal lieferanschriftRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string fiLieferadresse { get => (string)this["fiLieferadresse"]; set => this["fiLieferadresse"] = value; }
            public string firma { get => (string)this["firma"]; set => this["firma"] = value; }
            public string mitarbeiter { get => (string)this["mitarbeiter"]; set => this["mitarbeiter"] = value; }
            public string strasse { get => (string)this["strasse"]; set => this["strasse"] = value; }
            public string plz { get => (string)this["plz"]; set => this["plz"] = value; }
            public string ort { get => (string)this["ort"]; set => this["ort"] = value; }
            public string land { get => (string)this["land"]; set => this["land"] = value; }
        }

        public class bestellpositionDataTable : xml_bestellungDataTable<bestellpositionRow>
        {
            /// <summary>
            /// nr and anzahl are stored as int and preis as decimal, so a price of 80.5 reads back
            /// as 80.5m.
            /// </summary>
            internal bestellpositionDataTable() : base("bestellposition", b => new bestellpositionRow(b),
                ("nr", typeof(int)), ("rotyreid", typeof(string)), ("reifengroesse", typeof(string)),
                ("hersteller_profil", typeof(string)), ("ean", typeof(string)), ("herstellerartikelnummer", typeof(string)),
                ("anzahl", typeof(int)), ("preis", typeof(decimal)), ("autoinformationen", typeof(string)))
            {
            }

            public bestellpositionRow NewbestellpositionRow() => (bestellpositionRow)NewRow();

            public void AddbestellpositionRow(bestellpositionRow row) => Rows.Add(row);
        }

        public class bestellpositionRow : xml_bestellungRow
        {
            internal bestellpositionRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int nr { get => (int)this["nr"]; set => this["nr"] = value; }
            public string rotyreid { get => (string)this["rotyreid"]; set => this["rotyreid"] = value; }
            public string reifengroesse { get => (string)this["reifengroesse"]; set => this["reifengroesse"] = value; }
            public string hersteller_profil { get => (string)this["hersteller_profil"]; set => this["hersteller_profil"] = value; }
            public string ean { get => (string)this["ean"]; set => this["ean"] = value; }
            public string herstellerartikelnummer { get => (string)this["herstellerartikelnummer"]; set => this["herstellerartikelnummer"] = value; }
            public int anzahl { get => (int)this["anzahl"]; set => this["anzahl"] = value; }
            public decimal preis { get => (decimal)this["preis"]; set => this["preis"] = value; }
            public string autoinformationen { get => (string)this["autoinformationen"]; set => this["autoinformationen"] = value; }
        }
    }
}
