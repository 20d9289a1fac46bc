/*
 * Plain data types serialized with Newtonsoft.Json for the calling app, plus the two exception
 * types that Program.Main maps to exit codes 1 and 3.
 */
namespace PDFNETWorker
{
    // アプリとやり取りする JSON の形（アプリ側の同名クラスと同じメンバー名）

    /// <summary>paging の入力・makeblankpage の出力。PageImage などアプリ側だけのメンバーは無視する。</summary>
    public class PageInfo
    {
        public int PageNumber { get; set; }
        public int OriginalPageNumber { get; set; }
        /// <summary>
        /// In degrees. Program passes it through NormalizeRotation before writing /Rotate.
        /// </summary>
        public int Rotation { get; set; }
        /// <summary>
        /// Points, in the page's orientation before rotation.
        /// </summary>
        public double WidthPt { get; set; }
        public double HeightPt { get; set; }
    }

    /// <summary>pdf2png の出力・imageonly の入力。Bytes は PNG（JSON では base64）。</summary>
    public class PageRawInfo
    {
        /// <summary>
        /// Defaults to an empty array, so a missing member does not leave null.
        /// </summary>
        public byte[] Bytes { get; set; } = [];
        public int OriginalPageNumber { get; set; }
        public int Rotation { get; set; }
        public double WidthPt { get; set; }
        public double HeightPt { get; set; }
    }

    public class WorkerResult
    {
        /// <summary>
        /// makeblankpage fills exactly one entry, for the page it added.
        /// </summary>
        public List<PageInfo> PageInfo { get; set; } = [];
    }

    public class PaperInfo
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Points, as taken from PDFsharp's PageSize table.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class PdfPageTextInfo
    {
        public int PageNumber { get; set; }
        public List<TagTextItem> Items { get; set; } = [];
    }

    public class TagTextItem
    {
        /// <summary>
        /// The FieldName value read from the marked content.
        /// </summary>
        public string? Tag { get; set; }
        public string Text { get; set; } = "";
    }

    /// <summary>MyDocuments\PDFNET_Encrypt_settings.json（DPAPI 保護）の 1 スロット。</summary>
    public class PdfEncryptionSettings
    {
        public string? Name { get; set; }
        public string? UserPassword { get; set; }
        public string? OwnerPassword { get; set; }
        public int Permissions { get; set; }     // 4 印刷, 8 変更, 16 コピー, 32 注釈
        public int EncryptionType { get; set; }  // 2 AES-128, 3 AES-256
    }

    /// <summary>そのまま stderr に出す利用者向けの失敗。</summary>
    public class WorkerException(string message) : Exception(message);

    /// <summary>パスワードが無い・違う（終了コード 3）。</summary>
    public class PasswordException() : Exception("PDF のパスワードが必要です（または違います）。");
}
