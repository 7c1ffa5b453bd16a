/*
 * Space pairs a floor with its building's GUID and name to list building levels. getAllSpace joins
 * floors to buildings by BuildingGUID and drops floors whose building is not in the array. It
 * orders the rest by building name, floor index and floor name, and keeps the first floor for each
 * building and index.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALLANO.Data.ImmovableCore
{
    public class Space
    {
        public string FloorGUID;
        public int FloorIndex;
        private Floor _Floor;
        public string BuildingGUID;
        public string BuildingName;

        public Floor Floor
        {
            get
            {
                return _Floor;
            }
        }

        public Space(Building buildning, Floor floor)
        {
            this._Floor = floor;
            this.FloorGUID = floor.FloorGUID;
            this.FloorIndex = floor.FloorIndex;
            this.BuildingGUID = buildning.BuildningGUID;
            this.BuildingName = buildning.BuildingName;
        }

        public static CALLANO.Data.ImmovableCore.Space[] getAllSpace(CALLANO.Data.ImmovableCore.Building[] BuildingArr, CALLANO.Data.ImmovableCore.Floor[] FloorArr)
        {
            var result = (from f in FloorArr
                          join b in BuildingArr on f.BuildingGUID equals b.BuildningGUID
                          orderby b.BuildingName, f.FloorIndex, f.FloorName ascending
                          select new { f, b });


            List<CALLANO.Data.ImmovableCore.Space> SpaceList = new List<Space>();
            Dictionary<string, bool> dic = new Dictionary<string, bool>();
            string key;
            foreach (var o in result)
            {
                // The key is the building GUID plus the index, such as "<guid>_3". A second floor
                // at the same level of the same building is skipped, so the one with the lowest
                // FloorName is kept.
                key = o.b.BuildningGUID + "_" + o.f.FloorIndex.ToString();
                if (!dic.ContainsKey(key))
                {
                    dic.Add(key, true);
                    SpaceList.Add(new CALLANO.Data.ImmovableCore.Space(o.b, o.f));
                }
            }

            return SpaceList.ToArray();
        }
    }
}
