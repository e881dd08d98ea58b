// Stand-in for the host's settings helpers: Persistent<T> keeps a settings object in an XML file, and
// ViewModel raises PropertyChanged for the settings panel.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Torch
{
    public class Persistent<T> where T : new()
    {
        public string Path { get; }
        public T Data { get; }

        public Persistent(string path, T data)
        {
            Path = path;
            Data = data;
        }

        /// <summary>Data stays null when there is no file yet; a file that does not parse throws.</summary>
        public static Persistent<T> Load(string path)
        {
            if (!File.Exists(path))
                return new Persistent<T>(path, default);
            using (var stream = File.OpenRead(path))
                return new Persistent<T>(path, (T)new XmlSerializer(typeof(T)).Deserialize(stream));
        }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
            using (var stream = File.Create(Path))
                new XmlSerializer(typeof(T)).Serialize(stream, Data);
        }
    }

    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetValue<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TValue>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
