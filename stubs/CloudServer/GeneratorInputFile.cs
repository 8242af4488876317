// Stand-in for the SiriusCAD cloud web service, not the real service: an input file uploaded to a generator task.
namespace CloudServer
{
    /// <summary>
    /// An uploaded input file: its part name (path relative to the source folder, with '/') and its content.
    /// </summary>
    public class GeneratorInputFile
    {
        public GeneratorInputFile(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }

        public byte[] Data { get; }
    }
}
