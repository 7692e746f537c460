/*
 * Reads an embedded resource of this assembly into a byte array, looking it up by its manifest
 * name, and returns null when the name is null or no such resource exists.
 */
using System.Reflection;

namespace JalvoRio.Images
{
  public struct Resources
  {
    #region -- Public methods --

    public static byte[] GetBytes(string name)
    {
      if (name == null)
      {
        return null;
      }

      using (var stream = typeof(Resources).GetTypeInfo().Assembly.GetManifestResourceStream(name))
      {
        if (stream == null)
        {
          return null;
        }

        var streamBytes = new byte[stream.Length];
        stream.Read(streamBytes, 0, streamBytes.Length);

        return streamBytes;
      }
    }

    #endregion
  }
}
