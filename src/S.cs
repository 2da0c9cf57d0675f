namespace TordaVik
{
    // Imported with "using static" by CropWatch and Crate; neither calls a member of it.
    internal static class S { }
}
