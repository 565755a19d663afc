/*
 * Describes one block of a tape listing and turns it into the line shown for it.
 */
namespace SP48
{
    /// <summary>
    /// One entry of a tape's listing: a header, a data block or a text.
    /// </summary>
    public class TapeBlock
    {
        public enum BlockType
        {
            Unassigned,
            Program_header,
            Number_array_header,
            Character_array_header,
            Code_header,
            Data_block
        }

        public string FileName { get; set; }
        public BlockType Type { get; set; }
        public int StartPosition { get; set; }
        public int NumberOfPulses { get; set; }
        public int Index { get; set; }
        public byte[] BlockContent { get; set; }
        public bool IsHeaderless { get; set; }
        public int Checksum { get; set; }
        public int BlockTypeNum { get; set; }

        public override string ToString()
        {
            // A block without content shows only its FileName, which may itself be null.
            if (BlockContent == null)
            {
                return FileName;
            }

            if (Type == BlockType.Data_block)
            {
                // Data blocks show their size, e.g. a 6912-byte block gives "Data (6912 bytes)",
                // or "Headerless data (6912 bytes)" when IsHeaderless.
                return (IsHeaderless ? "Headerless data" : "Data") + " (" + BlockContent.Length + " bytes)";
            }

            // Headers show the trimmed name and the type with underscores as spaces, e.g.
            // Code_header gives "(Code header)".
            return (FileName ?? string.Empty).TrimEnd() + " (" + Type.ToString().Replace('_', ' ') + ")";
        }
    }
}
