/*
 * Represents a building row in the Building table and links it to its floors and to apartment
 * numbers. Floors reads a static, lock-guarded map from building GUID to floor lists. That map is
 * built once for every building from all structures and floors, and AddFloor clears it so the next
 * read rebuilds it. A separate per-instance sorted map groups floors by each structure's Num. It
 * is built from caller-supplied arrays on the first call to Nums or GetNumFloors and reused after
 * that. Saving goes through the base class via ColumnNames and Values, while SetDR fills public
 * fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALLANO.Data.ElementStructure;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using System.Reflection;
using Sytetro.Database;
using CALLANO.Data.FinanceCore;
namespace CALLANO.Data.ImmovableCore
{
    public class Building:AElement
    {
        /// <summary>
        /// Also the sort key used by CompareBuildingName.
        /// </summary>
        public string BuildingName="";
        public string Address = "";

        public Building(IDBExe dbexe):base(dbexe)
        {
           
        }

        public Building(string BuildingGUID, IDBExe dbexe):base(BuildingGUID,dbexe)
        {
          
        }

        public Building(DataRow DR, IDBExe dbexe):base(DR,dbexe)
        {
           
        }

        /// <summary>
        /// Alias for ElementGUID, stored in the BuildingGUID column.
        /// </summary>
        public string BuildningGUID
        {
            get  {return ElementGUID;}
            set {ElementGUID=value;}
        }

        private static object _buildingFloorsLock = new object();
        /// <summary>
        /// Shared by all Building instances and keyed by building GUID; null means it has not been
        /// built yet or was cleared by AddFloor.
        /// </summary>
        private static Dictionary<string, List<Floor>> _buildingFloors;

        public Floor[] Floors
        {
            get
            {
                // Holding the same lock as AddFloor and InitialBuilingFloors keeps a rebuild and a
                // read from interleaving with a reset.
                lock (_buildingFloorsLock)
                {
                    // The first read after a reset loads every structure and floor and builds
                    // lists for all buildings at once, not just this one.
                    if (_buildingFloors == null)
                        InitialBuilingFloors(DBexe,Structure.getAllStructure(
                            DBexe),
                            Building.GetAll<Floor>(DBexe, true));
                    // A building with no floors throws instead of returning an empty array;
                    // GetFloorByName catches this and returns null.
                    if (!_buildingFloors.ContainsKey(this.BuildningGUID))
                        throw new Exception(" No floor " );

                    // ToArray hands out a new array, so callers cannot change the shared list's
                    // membership.
                    return _buildingFloors[this.BuildningGUID].ToArray();
                }
               
            }
        }

        private Floor[] _AllFloors = null;
        /// <summary>
        /// Unlike Floors, this only finds floors whose BuildingGUID column matches. The result is
        /// cached per instance and never refreshed.
        /// </summary>
        public Floor[] AllFloors
        {
            get
            {
                if(_AllFloors == null)
                
                    _AllFloors = Building.GetAll<Floor>(this.DBexe, "BuildingGUID", BuildningGUID);
                
                return _AllFloors;
            }
        }


        private object anf_lock = new object();
        /// <summary>
        /// Keys are structure Num strings in ordinal-free string order, so "10" comes before "9".
        /// </summary>
        private SortedDictionary<string, List<Floor>> _allNumFloor;
        public string[] Nums(Apartment[] Apartments, Floor[] Floors, Structure[] Structures)
        {
            // Built only once per instance; later calls ignore the arrays passed in and reuse the
            // first result.
            if (_allNumFloor == null)
                setAllNumFloor(Apartments, Floors, Structures);
            string[] nums = new string[_allNumFloor.Keys.Count];
            _allNumFloor.Keys.CopyTo(nums, 0);
            return nums;
        }

        public override void SetDR(DataRow dr)
        {
            // Each public field returned for Building is read from the row column of the same
            // name, so a new public field needs a matching column.
            var fields = typeof(Building).GetFields();
            foreach (var item in fields)
                item.SetValue(this, dr[item.Name]);

            // IsLive is set separately, from the column's text form.
            this.IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
        }

        public override void SetDR(IElement ie)
        {
            // Throws InvalidCastException if ie is not a Building; every public field of ie's
            // runtime type is then copied onto this instance.
            Building aud = (Building)ie;
            FieldInfo[] fields = aud.GetType().GetFields();
            foreach (var item in fields)
            {
                item.SetValue(this, item.GetValue(aud));
            }
        }

        public override string ElementTitle
        {
            get { return this.ElementGUID; }
        }

        public override string ElementType
        {
            get { return this.GetType().ToString(); }
        }

        public override string TableName
        {
            get { return "Building"; }
        }

        protected override string[] ColumnNames
        {
            get
            {
                // Order must match Values entry by entry, since the two arrays are paired by
                // position.
                return new string[] {
                   "BuildingGUID",
                    "BuildingName",
                    "Address",
                    "CreateTime",
                    "IsLive"                 
                };
            }
        }

        protected override object[] Values
        {
            get {

                return new object[] { 
                 ElementGUID,BuildingName,Address,CreateTime.ToString("yyyy/MM/dd HH:mm:ss"),IsLive.ToString()
                };
            }
        }
        public void AddFloor(Floor floor)
        {
            try
            {
                lock (_buildingFloorsLock )
                {
                    this.AddChild(floor);

                    // Dropping the map makes the next Floors read rebuild it from the database, so
                    // the new floor appears.
                    if (_buildingFloors != null)
                        _buildingFloors = null;
                   
                }
            }
            catch (Exception exp)
            {
                // Rethrows with the original exception's full text as the message; the original
                // exception type is not kept.
                throw new Exception(exp.ToString());
            }
        }
        public void RemoveFloor(Floor floor)
        {
            try
            {
                this.DeleteChild(floor);
            }
            catch (Exception exp)
            {
                throw new Exception(exp.ToString());
            }
        }

        public Floor GetFloorByName(string FloorName)
        {
            try
            {
                var result = from F in this.Floors
                             where F.FloorName == FloorName
                             select F;

                Floor[] floors = result.ToArray();
                // Returns the first match in Floors order, or null when none match.
                return (floors.Length > 0 ? floors[0] : null);

            }
            catch (Exception)
            {
                return null;
            }
        }

        public Apartment[] GetAllApartment(Apartment[] Apartments, Structure[] Structures)
        {
            var qStructureOfTheBuilding = from o in Structures
                                          where o.BuildingGUID == BuildningGUID
                                          select o;

            List<Apartment> apartments = new List<Apartment>();
            foreach (var a in Apartments)
            {
                // An apartment is kept when any structure of this building carries its GUID. The
                // output keeps the order of the Apartments input.
                if (qStructureOfTheBuilding.Where(o => o.ApartmentGUID == a.ApartmentGUID).Count()>0)
                {
                    apartments.Add(a);
                }
            }

            return apartments.ToArray();
        }


        public Floor[] GetNumFloors(string Num, Apartment[] Apartments, Floor[] Floors, Structure[] Structures)
        {
            List<Floor> numFloors = new List<Floor>();
            if (_allNumFloor == null)
                setAllNumFloor(Apartments, Floors, Structures);

            // An unknown Num falls through with the empty list, giving an empty array.
            if (_allNumFloor.ContainsKey(Num))
                numFloors = this._allNumFloor[Num];

            // The cached list itself is sorted in place by FloorIndexCompare before copying.
            numFloors.Sort(Floor.FloorIndexCompare);          
            return numFloors.ToArray();
        }

        private void setAllNumFloor(Apartment[] Apartments, Floor[] Floors, Structure[] Structures)
        {
            lock (anf_lock)
            {
                _allNumFloor = new SortedDictionary<string, List<Floor>>();

                foreach (var a in Apartments)
                {
                    var qstructure = from o in Structures
                                     where o.ApartmentGUID == a.ApartmentGUID
                                     && o.BuildingGUID == BuildningGUID
                                     select o;

                    // Apartments with no structure in this building are skipped, and only the
                    // first matching structure is used.
                    if (qstructure.Count() > 0)
                    {
                        Structure structure = qstructure.First();

                        // First throws if the structure's FloorGUID is not present in Floors.
                        Floor floor = (from o in Floors
                                       where o.FloorGUID == structure.FloorGUID
                                       select o).First();
                        if (!_allNumFloor.ContainsKey(structure.Num))
                        {
                            _allNumFloor.Add(structure.Num, new List<Floor>());
                        }

                        _allNumFloor[structure.Num].Add(floor);
                    }

                }

                SortedDictionary<string, List<Floor>> newNumFloor =
                    new SortedDictionary<string, List<Floor>>();

                foreach (string key in _allNumFloor.Keys)
                {
                    // Distinct uses Floor's equality to drop repeats. For example, two apartments
                    // with Num "3" on floor F2 give [F2, F2], which becomes [F2].
                    newNumFloor.Add(key, _allNumFloor[key].Distinct().ToList<Floor>());
                }
                _allNumFloor = newNumFloor;
            }
        }

        public static Building[] GetAllBuildings(IDBExe dbexe)
        {
            List<Building> Buildings = new List<Building>();

            // Only live buildings are listed, and each row's GUID goes to the GUID constructor.
            string SQL = "SELECT BuildingGUID FROM Building WHERE (IsLive = 1)";
            DataTable dt = dbexe.GetDataTable(SQL);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Buildings.Add(new Building(dr[0].ToString(), dbexe));
                }
            }

            // The result is ordered by BuildingName via CompareBuildingName.
            Buildings.Sort(CompareBuildingName);
            return Buildings.ToArray();
        }


        public static void InitialBuilingFloors(IDBExe dbexe,Structure[] structures,Floor[] floors)
        {
            lock (_buildingFloorsLock)
            {
                _buildingFloors = new Dictionary<string, List<Floor>>();
                foreach (var f in floors)
                {
                    var qFStructures = from o in structures
                                       where o.FloorGUID == f.FloorGUID
                                       select o;
                    // A floor referenced by any structure goes to the first such structure's
                    // building; otherwise it goes to its own BuildingGUID. Floors with neither are
                    // left out. For example, if F1 has no structure and BuildingGUID "B1", it is
                    // listed under "B1".
                    if (qFStructures.Count() > 0 || !string.IsNullOrEmpty(f.BuildingGUID))
                    {
                        string bGUID = qFStructures.Count() > 0 ? qFStructures.First().BuildingGUID : f.BuildingGUID;
                        if (!_buildingFloors.ContainsKey(bGUID))
                            _buildingFloors.Add(bGUID, new List<Floor>());

                        _buildingFloors[bGUID].Add(f);
                    }

                   
                }

            }

        }

        public static int CompareBuildingName(Building x, Building y)
        {
            // Nulls sort before non-null buildings, and two nulls compare equal.
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (y == null)
                    return 1;
                else
                {
                    return x.BuildingName.CompareTo(y.BuildingName);
                }
            }
        
        }
    }
}
