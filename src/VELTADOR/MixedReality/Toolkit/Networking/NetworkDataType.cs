/*
 * Packet kind tag; the tests write it as a two-byte short before the payload.
 */
namespace VELTADOR.MixedReality.Toolkit.Networking
{
    public enum NetworkDataType : short
    {
        Mesh,
        String
    }
}
