using System.Data;

namespace PDFNET
{
    /// <summary>
    /// 型付き DataSet（スタンプ登録とページ上の配置）。
    /// WriteXml / ReadXml で epdfstamp.xml、.pdfnet の dataset.xml、PDFNETWorker の stamp 用 XML になる。
    /// </summary>
    public class DataSet1 : DataSet
    {
        /// <summary>
        /// The four tables are created together with the DataSet, so these properties are never
        /// null and always refer to the instances registered in Tables.
        /// </summary>
        public DataTableStampDataTable DataTableStamp { get; } = new();
        public DataTableStampPlacementDataTable DataTableStampPlacement { get; } = new();
        public DataTableTextPlacementDataTable DataTableTextPlacement { get; } = new();
        public DataTableRectPlacementDataTable DataTableRectPlacement { get; } = new();

        public DataSet1()
        {
            // DataSetName and Namespace are written into the XML root by WriteXml. Files written
            // before a change to either still carry the old values, which ReadXml then has to
            // match.
            DataSetName = "DataSet1";
            Namespace = "http://tempuri.org/DataSet1.xsd";
            Tables.Add(DataTableStamp);
            Tables.Add(DataTableStampPlacement);
            Tables.Add(DataTableTextPlacement);
            Tables.Add(DataTableRectPlacement);
        }

        // 各テーブル共通：列の定義と型付き行の生成
        public abstract class TableBase<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Columns are added in the order given, and each column name becomes the XML element
            /// name. Renaming a column means earlier files no longer match it.
            /// </summary>
            protected TableBase(string name, params (string Name, Type Type)[] columns)
            {
                TableName = name;
                foreach (var c in columns) Columns.Add(c.Name, c.Type);
            }
            /// <summary>
            /// GetRowType must name the same class that NewRowFromBuilder creates, or the typed row
            /// casts fail.
            /// </summary>
            protected override Type GetRowType() => typeof(TRow);
        }

        // 未設定（DBNull）の列は既定値として読む
        public abstract class RowBase : DataRow
        {
            protected RowBase(DataRowBuilder rb) : base(rb) { }
            /// <summary>
            /// A DBNull column reads as default(T): null for strings, 0 for numbers and false for
            /// bool, so an unset value cannot be told apart from a stored 0 or false. The cast
            /// unboxes directly, so T must be exactly the column's type. Reading a short column as
            /// int would throw InvalidCastException.
            /// </summary>
            protected T Get<T>(string column) => IsNull(column) ? default! : (T)this[column];
        }

        public class DataTableStampDataTable : TableBase<DataTableStampRow>
        {
            public DataTableStampDataTable() : base("DataTableStamp",
                ("filename", typeof(string)), ("width", typeof(short)), ("height", typeof(short)),
                ("defaultx", typeof(short)), ("defaulty", typeof(short)), ("forecolor", typeof(int)),
                ("transparentcolor", typeof(int)), ("flgtransparent", typeof(bool))) { }
            /// <summary>
            /// NewRow returns a detached row. It is stored only after it is added to Rows.
            /// </summary>
            public DataTableStampRow NewDataTableStampRow() => (DataTableStampRow)NewRow();
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableStampRow(builder);
        }

        public class DataTableStampRow : RowBase
        {
            internal DataTableStampRow(DataRowBuilder rb) : base(rb) { }
            public string filename { get => Get<string>("filename"); set => this["filename"] = value; }
            /// <summary>
            /// Sizes and default positions are short, so only values up to 32767 fit.
            /// </summary>
            public short width { get => Get<short>("width"); set => this["width"] = value; }
            public short height { get => Get<short>("height"); set => this["height"] = value; }
            public short defaultx { get => Get<short>("defaultx"); set => this["defaultx"] = value; }
            public short defaulty { get => Get<short>("defaulty"); set => this["defaulty"] = value; }
            public int forecolor { get => Get<int>("forecolor"); set => this["forecolor"] = value; }
            public int transparentcolor { get => Get<int>("transparentcolor"); set => this["transparentcolor"] = value; }
            public bool flgtransparent { get => Get<bool>("flgtransparent"); set => this["flgtransparent"] = value; }
        }

        public class DataTableStampPlacementDataTable : TableBase<DataTableStampPlacementRow>
        {
            public DataTableStampPlacementDataTable() : base("DataTableStampPlacement",
                ("ID", typeof(string)), ("filename", typeof(string)), ("Page", typeof(short)),
                ("Left", typeof(double)), ("Top", typeof(double)), ("Rotation", typeof(short)), ("zindex", typeof(int))) { }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableStampPlacementRow(builder);
        }

        public class DataTableStampPlacementRow : RowBase
        {
            internal DataTableStampPlacementRow(DataRowBuilder rb) : base(rb) { }
            public string ID { get => Get<string>("ID"); set => this["ID"] = value; }
            public string filename { get => Get<string>("filename"); set => this["filename"] = value; }
            public short Page { get => Get<short>("Page"); set => this["Page"] = value; }
            /// <summary>
            /// Left and Top are fractions of the displayed page image size, as written by
            /// canvas_MouseDown. A point on the page lies between 0 and 1.
            /// </summary>
            public double Left { get => Get<double>("Left"); set => this["Left"] = value; }
            public double Top { get => Get<double>("Top"); set => this["Top"] = value; }
            /// <summary>
            /// Rotation holds the negated page rotation at placement time. For example, a page
            /// turned 90 stores -90.
            /// </summary>
            public short Rotation { get => Get<short>("Rotation"); set => this["Rotation"] = value; }
            public int zindex { get => Get<int>("zindex"); set => this["zindex"] = value; }
        }

        public class DataTableTextPlacementDataTable : TableBase<DataTableTextPlacementRow>
        {
            public DataTableTextPlacementDataTable() : base("DataTableTextPlacement",
                ("ID", typeof(string)), ("Font", typeof(string)), ("Size", typeof(double)), ("ColorARGB", typeof(int)),
                ("Text", typeof(string)), ("Left", typeof(float)), ("Top", typeof(float)), ("Style", typeof(short)),
                ("Page", typeof(short)), ("URL", typeof(string)), ("Width", typeof(double)), ("Height", typeof(double)),
                ("Rotation", typeof(short)), ("zindex", typeof(int)), ("FieldName", typeof(string))) { }
            public DataTableTextPlacementRow NewDataTableTextPlacementRow() => (DataTableTextPlacementRow)NewRow();
            public void AddDataTableTextPlacementRow(DataTableTextPlacementRow row) => Rows.Add(row);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableTextPlacementRow(builder);
        }

        public class DataTableTextPlacementRow : RowBase
        {
            internal DataTableTextPlacementRow(DataRowBuilder rb) : base(rb) { }
            public string ID { get => Get<string>("ID"); set => this["ID"] = value; }
            public string Font { get => Get<string>("Font"); set => this["Font"] = value; }
            public double Size { get => Get<double>("Size"); set => this["Size"] = value; }
            /// <summary>
            /// Text placements made in canvas_MouseDown hold only 0xRRGGBB here, with the alpha
            /// byte masked off.
            /// </summary>
            public int ColorARGB { get => Get<int>("ColorARGB"); set => this["ColorARGB"] = value; }
            public string Text { get => Get<string>("Text"); set => this["Text"] = value; }
            /// <summary>
            /// Left and Top are float here, unlike the double columns of the other tables, so
            /// fractions stored into them keep only float precision.
            /// </summary>
            public float Left { get => Get<float>("Left"); set => this["Left"] = value; }
            public float Top { get => Get<float>("Top"); set => this["Top"] = value; }
            /// <summary>
            /// Style is a bitmask: bold=1, italic=2 and underline=4.
            /// </summary>
            public short Style { get => Get<short>("Style"); set => this["Style"] = value; }
            public short Page { get => Get<short>("Page"); set => this["Page"] = value; }
            public string URL { get => Get<string>("URL"); set => this["URL"] = value; }
            /// <summary>
            /// Width and Height are the text's displayed size in screen units, not fractions like
            /// Left and Top.
            /// </summary>
            public double Width { get => Get<double>("Width"); set => this["Width"] = value; }
            public double Height { get => Get<double>("Height"); set => this["Height"] = value; }
            public short Rotation { get => Get<short>("Rotation"); set => this["Rotation"] = value; }
            public int zindex { get => Get<int>("zindex"); set => this["zindex"] = value; }
            /// <summary>
            /// FieldName is either the plain base name or base_N when several copies were placed at
            /// once.
            /// </summary>
            public string FieldName { get => Get<string>("FieldName"); set => this["FieldName"] = value; }
        }

        public class DataTableRectPlacementDataTable : TableBase<DataTableRectPlacementRow>
        {
            public DataTableRectPlacementDataTable() : base("DataTableRectPlacement",
                ("ID", typeof(string)), ("Page", typeof(short)), ("Left", typeof(double)), ("Top", typeof(double)),
                ("Width", typeof(double)), ("Height", typeof(double)), ("Size", typeof(double)), ("ColorARGB", typeof(int)),
                ("Style", typeof(short)), ("Rotation", typeof(short)), ("zindex", typeof(int)), ("URL", typeof(string))) { }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableRectPlacementRow(builder);
        }

        public class DataTableRectPlacementRow : RowBase
        {
            internal DataTableRectPlacementRow(DataRowBuilder rb) : base(rb) { }
            public string ID { get => Get<string>("ID"); set => this["ID"] = value; }
            public short Page { get => Get<short>("Page"); set => this["Page"] = value; }
            public double Left { get => Get<double>("Left"); set => this["Left"] = value; }
            public double Top { get => Get<double>("Top"); set => this["Top"] = value; }
            public double Width { get => Get<double>("Width"); set => this["Width"] = value; }
            public double Height { get => Get<double>("Height"); set => this["Height"] = value; }
            public double Size { get => Get<double>("Size"); set => this["Size"] = value; }
            public int ColorARGB { get => Get<int>("ColorARGB"); set => this["ColorARGB"] = value; }
            public short Style { get => Get<short>("Style"); set => this["Style"] = value; }
            public short Rotation { get => Get<short>("Rotation"); set => this["Rotation"] = value; }
            public int zindex { get => Get<int>("zindex"); set => this["zindex"] = value; }
        }
    }
}

// デザイナー生成の TableAdapter 用名前空間（TableAdapter は使わない）
namespace DataSet1TableAdapters
{
}
