using System.IO;

namespace MivoVel.Engine.Networking
{
    /// <summary>
    /// Interface used to support serialization for packets over the network.
    /// </summary>
    public interface IControlPacketSerializer
    {
        void Initialize();

        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);
    }
}
