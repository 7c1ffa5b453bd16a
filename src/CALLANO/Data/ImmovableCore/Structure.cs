/*
 * Flattens apartments, floors and buildings into one row per apartment that carries its floor and
 * building identifiers and names. The database overload loads all three element sets through
 * AElement.GetAll and passes them to the array overload. That overload joins apartment to floor by
 * FloorGUID and floor to building by BuildningGUID, sorts by apartment name and copies each joined
 * row into a Structure.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALLANO.Data.ImmovableCore
{
    public class Structure
    {
        public int ApartmentID;
        public string ApartmentGUID;
        public string ApartmentCode;
        public string ApartmentName;
        public string Num;

        public string FloorGUID;
        public int FloorIndex;
        public string FloorName;

        public string BuildingGUID;
        public string BuildingName;

        /// <summary>
        /// Stores every argument as passed, with no null or range checks; apartName comes before
        /// apartCode in the parameter order.
        /// </summary>
        public Structure(int apartID, string apartGUID, string apartName, string apartCode, string num,
            string floorGUID, int floorIndex, string floorName,
            string buildningGUID, string buildingName)
        {
            this.ApartmentID = apartID;
            this.ApartmentGUID = apartGUID;
            this.ApartmentName = apartName;
            this.ApartmentCode = apartCode;
            this.Num = num;

            this.FloorGUID = floorGUID;
            this.FloorIndex = floorIndex;
            this.FloorName = floorName;

            this.BuildingGUID = buildningGUID;
            this.BuildingName = buildingName;
        }

        public static Structure[] getAllStructure(CALLANO.Data.ImmovableCore.Building[] buildings,
            CALLANO.Data.ImmovableCore.Floor[] floors, 
            CALLANO.Data.ImmovableCore.Apartment[] apartments)
        {
            // These are inner joins, so an apartment whose floor is missing, or whose floor's
            // building is missing, produces no row. The apartments-to-apartments join on
            // ApartmentGUID pairs each apartment with every apartment sharing its GUID, itself
            // included, so one unique apartment on one floor in one building yields exactly one
            // row.
            var h = from a in apartments
                    join b in apartments on a.ApartmentGUID equals b.ApartmentGUID
                    join f in floors on b.FloorGUID equals f.FloorGUID
                    join c in buildings on f.BuildingGUID equals c.BuildningGUID
                    orderby a.ApartmentName
                    select new { ApartmentID = a.ApartmentID, ApartmentGUID = a.ApartmentGUID,
                        ApartmentName = a.ApartmentName, ApartmentCode = a.ApartmentCode, Num = a.Num,
                        FloorGUID = f.FloorGUID, FloorIndex = f.FloorIndex, FloorName = f.FloorName,
                        BuildningGUID = c.BuildningGUID, BuildingName = c.BuildingName };
            var list = new List<Structure>();
            foreach (var item in h)
            {
                list.Add(new Structure(item.ApartmentID, item.ApartmentGUID, item.ApartmentName, item.ApartmentCode, item.Num,
                    item.FloorGUID, item.FloorIndex, item.FloorName, item.BuildningGUID, item.BuildingName));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Loads every building, floor and apartment and then joins them in memory; if any of the
        /// three sets is empty, the result is an empty array.
        /// </summary>
        public static Structure[] getAllStructure(CALLANO.DBStructure.IDBExe dbexe)
        {
            var buildings = CALLANO.Data.ElementStructure.AElement.GetAll<ImmovableCore.Building>(dbexe, true);
            var floors = CALLANO.Data.ElementStructure.AElement.GetAll<ImmovableCore.Floor>(dbexe, true);
            var apartments = CALLANO.Data.ElementStructure.AElement.GetAll<ImmovableCore.Apartment>(dbexe, true);

            return getAllStructure(buildings, floors, apartments);
        }
    }
}
