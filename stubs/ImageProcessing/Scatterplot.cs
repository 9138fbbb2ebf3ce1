// Working replacement of the host's ImageProcessing library (viewer filter plug-ins): the plug-in
// holder, the scatterplot filter with its background thresholds, and the scatterplot look-up mode.
namespace ImageProcessing
{
    /// <summary>A filter in the viewer's filter chain.</summary>
    public class FilterPlugin
    {
        public FilterPlugin(object filter)
        {
            Filter = filter;
        }

        public object Filter { get; private set; }
    }

    public class ScatterplotFilter
    {
        public class ParameterSet
        {
            /// <summary>Background threshold of channel 0 as a fraction of full scale (0..1).</summary>
            public float BackgroundChannel0 { get; set; }
            /// <summary>Background threshold of channel 1 as a fraction of full scale (0..1).</summary>
            public float BackgroundChannel1 { get; set; }
        }

        public ParameterSet Parameters { get; set; } = new ParameterSet();
    }

    /// <summary>Look-up mode of the viewer's scatterplot (only carried in a subject entry by the module).</summary>
    public enum EScatterplotLookupMode
    {
    }
}
