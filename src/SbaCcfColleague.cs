/*
 * Holds a colleague's name and ID as entries in the inherited string parameter map.
 */
namespace Intel.SBA.SbaCcf
{
    public class SbaCcfColleague : SbaParamValueClass
    {
        public SbaCcfColleague() : base()
        {
        }
        public string Name
        {
            get { return ParamValue("Name"); }
            set { SetParamValue("Name", value); }
        }
        public string ID
        {
            get { return ParamValue("ID"); }
            set { SetParamValue("ID", value); }
        }
    }
}
