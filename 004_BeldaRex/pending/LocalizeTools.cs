// TEMPORARY, delete when src/LocalizeTools.cs leaves the Compile Remove list of 004_BeldaRex.csproj.
// ZuRegistration.Version calls LocalizeTools.GetString, and src/LocalizeTools.cs cannot compile
// until 006 (ZuImage) and the CSV reader join. Until then the text comes back unchanged, as
// GetString gives it when no string table is loaded.
namespace BeldaRex
{
    public class LocalizeTools
    {
        public static string GetString(string keyOrText)
        {
            return keyOrText;
        }
    }
}
