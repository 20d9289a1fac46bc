/*
 * Carries a source file path and a destination folder together as one value.
 */
using PDFNET;

namespace PDFNET
{
    public class MoveFileParam
    {
        public string SourceFile { get; set; }
        public string DestinationFolder { get; set; }
    }
}
