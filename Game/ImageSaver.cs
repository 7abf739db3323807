using UnityEngine;
using System.IO;

/// <summary>
/// Dev tool, saves a texture as a numbered png in the persistent data path.
/// </summary>
public class ImageSaver : MonoBehaviour {
    /// <summary>
    /// Shared by all calls, so each save gets a new number within one run.
    /// </summary>
    static int count = 0;

    public static void SaveTexture(Texture2D tex, string saveAs)
    {
        var baseName = saveAs;
        do
        {
            saveAs = Application.persistentDataPath + "/" + baseName + (count++) + ".png";
        } while (File.Exists(saveAs));
        var bytes = tex.EncodeToPNG();
        // CreateNew throws if the file already exists.
        var file = new FileStream(saveAs, FileMode.CreateNew);
        var binary = new BinaryWriter(file);
        binary.Write(bytes);
        binary.Close();
        file.Close();
    }
}
