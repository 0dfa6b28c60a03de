// Stand-in for Rhino's command-line input (Rhino.Input, Rhino.Input.Custom): each prompt is answered by
// the next token of the running script; objects are the selected ones. Written for Parametric Blocks; not McNeel's code.
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    /// <summary>
    /// This struct has no members, unlike RhinoCommon's ComponentIndex, which carries a component
    /// type and an index.
    /// </summary>
    public struct ComponentIndex { }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 7, Object = 12, String = 13 }

    public static class RhinoGet
    {
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var token = RhinoApp.NextToken();
            if (token == null) return Result.Cancel;
            if (string.Equals(token, "Enter", StringComparison.OrdinalIgnoreCase)) return acceptNothing ? Result.Success : Result.Cancel;
            outputString = token;
            return Result.Success;
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit = double.MinValue, double upperLimit = double.MaxValue)
        {
            var token = RhinoApp.NextToken();
            if (token == null) return Result.Cancel;
            if (string.Equals(token, "Enter", StringComparison.OrdinalIgnoreCase)) return acceptNothing ? Result.Success : Result.Cancel;
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return Result.Failure;
            outputNumber = Math.Min(Math.Max(value, lowerLimit), upperLimit);
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue) : this(initialValue, double.MinValue, double.MaxValue) { }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
        public double CurrentValue { get; set; }
        internal double Lower { get; }
        internal double Upper { get; }
    }

    public class CommandLineOption
    {
        internal string EnglishName;
        internal OptionToggle Toggle;
        internal OptionDouble Number;
        internal List<string> List;
        public int Index { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; }
    }

    public abstract class GetBaseClass
    {
        readonly List<CommandLineOption> _options = new();
        int _optionIndex;
        bool _acceptNothing;

        public string Prompt { get; private set; }
        public void SetCommandPrompt(string prompt) => Prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public int OptionIndex() => _optionIndex;
        public CommandLineOption Option() => _options.FirstOrDefault(o => o.Index == _optionIndex);

        int Add(CommandLineOption option)
        {
            option.Index = _options.Count + 1;
            _options.Add(option);
            return option.Index;
        }

        public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(new CommandLineOption { EnglishName = englishName, Number = numberValue });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue });
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
            => Add(new CommandLineOption { EnglishName = englishOptionName, List = listValues.ToList(), CurrentListOptionIndex = listCurrentIndex });

        /// <summary>
        /// Reads the next token: null when none is left; Enter gives Nothing; an option name selects it
        /// (a valued option takes the following token); anything else is handed to <paramref name="other"/>.
        /// </summary>
        internal GetResult Read(Func<string, GetResult> other)
        {
            var token = RhinoApp.NextToken();
            if (token == null) return GetResult.Cancel;
            if (string.Equals(token, "Enter", StringComparison.OrdinalIgnoreCase)) return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            var option = _options.FirstOrDefault(o => string.Equals(o.EnglishName, token, StringComparison.OrdinalIgnoreCase));
            if (option == null) return other(token);
            _optionIndex = option.Index;
            if (option.Number != null || option.Toggle != null || option.List != null)
            {
                var value = RhinoApp.NextToken();
                if (value == null) return GetResult.Cancel;
                if (option.Number != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    option.Number.CurrentValue = Math.Min(Math.Max(d, option.Number.Lower), option.Number.Upper);
                else if (option.Toggle != null)
                    option.Toggle.CurrentValue = string.Equals(value, option.Toggle.OnValue, StringComparison.OrdinalIgnoreCase)
                        || (!string.Equals(value, option.Toggle.OffValue, StringComparison.OrdinalIgnoreCase) && !option.Toggle.CurrentValue);
                else if (option.List != null)
                {
                    var i = option.List.FindIndex(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                    if (i < 0) return GetResult.Cancel;
                    option.CurrentListOptionIndex = i;
                }
                else return GetResult.Cancel;
            }
            return GetResult.Option;
        }
    }

    public class GetString : GetBaseClass
    {
        string _default;
        string _result;

        public void SetDefaultString(string defaultValue) => _default = defaultValue;
        public string StringResult() => _result;

        /// <summary>
        /// Get takes every token as the string, including an added option's name, unlike
        /// RhinoCommon, where Get also matches the options added to the getter.
        /// </summary>
        public GetResult Get() => GetLiteralString();

        public GetResult GetLiteralString()
        {
            var token = RhinoApp.NextToken();
            if (token == null) return GetResult.Cancel;
            if (string.Equals(token, "Enter", StringComparison.OrdinalIgnoreCase))
            {
                if (_default == null) return GetResult.Nothing;
                token = _default;
            }
            _result = token;
            return GetResult.String;
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Read(_ => GetResult.Cancel);
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(DisplayPipeline display, Point3d point) { Display = display; CurrentPoint = point; }
        public DisplayPipeline Display { get; }
        public Point3d CurrentPoint { get; }
    }

    public class GetPoint : GetBaseClass
    {
        Point3d _point;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        public Point3d Point() => _point;

        public GetResult Get() => Read(token =>
        {
            if (!Point3d.TryParse(token, out _point)) return GetResult.Cancel;
            // DynamicDraw is raised once here, for the point just read, while Rhino raises it
            // repeatedly as the cursor moves.
            DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(new DisplayPipeline(), _point));
            return GetResult.Point;
        });
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class ObjRef
    {
        readonly RhinoObject _object;
        internal ObjRef(RhinoObject obj) { _object = obj; }
        public Guid ObjectId => _object.Id;
        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object.Geometry;
    }

    /// <summary>The objects are the selected ones that pass the filters; without them, a token names an option.</summary>
    public class GetObject : GetBaseClass
    {
        GetObjectGeometryFilter _filter;
        List<ObjRef> _objects = new();

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// The value is stored but never read, so selecting one object of a group does not pull in
        /// the rest of the group, as it does in Rhino.
        /// </summary>
        public bool GroupSelect { get; set; }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _filter = filter;
        /// <summary>
        /// Both arguments are ignored: GetMultiple always takes the current selection, whereas in
        /// RhinoCommon this call decides whether preselected objects are accepted.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }

        public ObjRef Object(int index) => _objects[index];
        public ObjRef[] Objects() => _objects.ToArray();

        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            var picked = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => (GeometryFilter & o.ObjectType) != ObjectType.None && (_filter == null || _filter(o, o.Geometry, default))).ToList();
            if (picked.Count >= Math.Max(1, minimumNumber))
            {
                _objects = picked.Take(maximumNumber > 0 ? maximumNumber : picked.Count).Select(o => new ObjRef(o)).ToList();
                return GetResult.Object;
            }
            return Read(_ => GetResult.Cancel);
        }
    }
}
