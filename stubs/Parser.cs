/*
 * Stand-in for the host pipeline application's node API (FVIL.Parser). It is no pipeline engine:
 * it gives a node its name, ports, overlay and serialization so that the node's code can run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;
using FVIL.Forms;
using FVIL.GDI;

namespace FVIL.Parser
{
    public enum VisibleLevel { Beginner, Expert }

    /// <summary>One input or output port of a node.</summary>
    public class ParserProperty
    {
        public string Name { get; set; }
        public object Data { get; set; }
        public Type Type { get; set; }
        public bool Optional { get; set; }

        public ParserProperty(string name, object data, Type type, bool optional)
        {
            Name = name;
            Data = data;
            Type = type;
            Optional = optional;
        }
    }

    public interface IParserNodePropertyDialog
    {
        Form Create(CFviImageView view, params object[] options);
    }

    public interface IParserNodeStatisticsCtrl
    {
        UserControl Create(CFviImageView view, params object[] options);
    }

    public interface IStatisticsCtrl
    {
        void Save(string filename);
        void Clear();
    }

    /// <summary>
    /// Base of every pipeline node. GetObjectData writes Name and ImageKey; the serialization
    /// constructor runs Setup and then restores, by name, each public property that was written.
    /// </summary>
    [Serializable]
    public class ParserNodeUnit : ISerializable, IDisposable
    {
        public string Name { get; set; }
        public string ImageKey { get; set; }
        [NonSerialized]
        private List<ParserProperty> dataIn = new List<ParserProperty>();
        [NonSerialized]
        private List<ParserProperty> dataOut = new List<ParserProperty>();
        public List<ParserProperty> DataIn { get { return dataIn; } }
        public List<ParserProperty> DataOut { get { return dataOut; } }
        public virtual CFviOverlay OverlayOut { get; set; } = new CFviDrawFigure(true, true, false, ScalingMode.Both);

        public ParserNodeUnit() { }

        protected ParserNodeUnit(SerializationInfo info, StreamingContext context)
        {
            Setup();
            foreach (SerializationEntry entry in info)
            {
                var property = GetType().GetProperty(entry.Name);
                if (property != null && property.CanWrite)
                    property.SetValue(this, entry.Value, null);
            }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("ImageKey", ImageKey);
        }

        /// <summary>Grows a port list to count entries.</summary>
        protected void Resize(List<ParserProperty> ports, int count)
        {
            while (ports.Count < count) ports.Add(new ParserProperty("", null, typeof(object), false));
        }

        /// <summary>Copies the writable public properties of src into this node.</summary>
        public virtual object CopyFrom(object src)
        {
            foreach (var property in GetType().GetProperties())
            {
                if (property.CanWrite && property.CanRead && property.DeclaringType.IsInstanceOfType(src))
                    property.SetValue(this, property.GetValue(src, null), null);
            }
            return this;
        }

        public virtual void Setup() { }
        public virtual void Dispose() { }
        public virtual void Execute(object sender, EventArgs e) { }
        public virtual void Update(object sender, EventArgs e) { }
        public virtual void Prepare(object sender, EventArgs e) { }
        public virtual void Restore(object sender, EventArgs e) { }
        public virtual void Reset(object sender, EventArgs e) { }
        public virtual void Draw(CFviImageView view) { }
        public virtual void Clear(CFviImageView view) { }
        public virtual void ChangeVisibleLevel(VisibleLevel level) { }
        public virtual void SetupOverlay(CFviImageView view) { }
        public virtual void DisposeOverlay(CFviImageView view) { }
    }
}
