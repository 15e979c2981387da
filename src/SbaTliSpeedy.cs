using System.Collections.Generic;

namespace Intel.SBA.SbaCcf
{
    public class TliColleagueData
    {
        public object Data;
    }
    
    /// <summary>
    /// Named parameter values
    /// </summary>
    public class SbaParamValueClass
    {
        /// <summary>
        /// Keyed by parameter name; setting an existing name replaces its value.
        /// </summary>
        private Dictionary<string, string> _paramValues;
        
        public SbaParamValueClass()
        {
            _paramValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns null for an unknown parameter instead of throwing.
        /// </summary>
        public string ParamValue(string parameter)
        {
            if (_paramValues.ContainsKey(parameter))
            {
                return _paramValues[parameter];
            }
            return null;
        }

        public void SetParamValue(string parameter, string data)
        {
            _paramValues[parameter] = data;
        }

        public Dictionary<string, string> ParamValues
        {
            get { return _paramValues; }
        }
    }
}
