/*
 * Floor records belong to a building and are stored in the "Floor" table through the base
 * element's column and value lists. A floor's apartments are found by matching Structure rows on
 * FloorGUID. That list is cached until AddApartment or RemoveApartment clears it, and
 * GetApartmentByGUID reads only that cache. The building is resolved lazily, either from
 * BuildingGUID or from the first Building parent, which is then saved back. Static comparers order
 * floors by building, level and name, and GetMonitorFloors uses that order to keep one floor per
 * building and level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;
using CALLANO.DBStructure;
using CALLANO.Data.ElementStructure;

namespace CALLANO.Data.ImmovableCore
{
    public class Floor : AElement
    {
        /// <summary>
        /// FloorIndexName renders positive and negative values differently, and a zero index yields
        /// an empty label.
        /// </summary>
        public int FloorIndex = 0;
        public string FloorName = "";
        public string BuildingGUID = "";

        public Floor(IDBExe dbexe)
            : base(dbexe)
        {
        }

        public Floor(String FloorGUID, IDBExe dbexe)
            : base(FloorGUID, dbexe)
        {
        }

        public Floor(DataRow DR, IDBExe dbexe)
            : base(DR, dbexe)
        {
        }

        public String FloorGUID
        {
            get { return ElementGUID; }
            set { ElementGUID = value; }
        }

        public String FloorIndexName
        {
            get
            {
                // Above-ground levels are padded to two digits, so 3 gives "03F" and 12 gives
                // "12F"; -2 gives "B2F" and 0 gives "".
                if (FloorIndex > 0)
                {
                    return FloorIndex.ToString("D02") + "F";
                }
                else if (FloorIndex < 0)
                {
                    return "B" + Math.Abs(FloorIndex).ToString() + "F";
                }
                else
                {
                    return "";
                }
            }
        }

        private Dictionary<string, Apartment> _apartments;
        /// <summary>
        /// The first call computes the result from the given arrays and caches it. Later calls
        /// ignore both arguments and only copy and sort the cache, so new data is picked up only
        /// after AddApartment or RemoveApartment resets it.
        /// </summary>
        public Apartment[] Apartments(Apartment[] apartments, Structure[] Structures)
        {
            if (_apartments == null)
            {
                // Every Structure row for this floor adds its ApartmentGUID, duplicates included;
                // the Contains check below makes duplicates harmless.
                var x = Structures.Where(o => o.FloorGUID == this.FloorGUID);

                List<string> guidList = new List<string>();
                foreach (var s in x)
                {
                    guidList.Add(s.ApartmentGUID);
                }

                var results = apartments.Where(o => guidList.Contains(o.ApartmentGUID));

                _apartments = new Dictionary<string, Apartment>();
                foreach (Apartment apt in results)
                {
                    // An apartment that appears more than once in the input array is kept once,
                    // and the first occurrence wins.
                    if (!_apartments.ContainsKey(apt.ApartmentGUID))
                    {
                        _apartments.Add(apt.ApartmentGUID, apt);
                    }
                }
            }

            // A fresh array is built and sorted with Apartment.CompareApartmentNum on each call,
            // so callers can reorder it without touching the cache.
            Apartment[] result = new Apartment[_apartments.Count];
            _apartments.Values.CopyTo(result, 0);
            Array.Sort<Apartment>(result, Apartment.CompareApartmentNum);
            return result;
        }

        private Building _BuildingNow = null;
        public Building BuildingNow
        {
            get
            {
                if (_BuildingNow == null)
                {
                    // With no stored BuildingGUID, the first Building parent is adopted, its GUID
                    // is written into this floor, and the row is saved at once. If there is no
                    // Building parent, the property stays null and the lookup repeats on the next
                    // read.
                    if (string.IsNullOrEmpty(BuildingGUID))
                    {
                        var b = GetParents(typeof(Building));
                        foreach (Building o in b)
                        {
                            _BuildingNow = o;
                            BuildingGUID = _BuildingNow.ElementGUID;
                            SaveToDB();
                            break;
                        }
                    }
                    else
                    {
                        // A stored GUID is loaded directly, without looking at parent links.
                        _BuildingNow = new Building(BuildingGUID, DBexe);
                    }
                }
                return _BuildingNow;
            }
            set
            {
                // The setter only fills an empty cache, and only with a building whose
                // BuildningGUID already equals this floor's BuildingGUID; any other value is
                // ignored silently.
                if (_BuildingNow == null && value.BuildningGUID == BuildingGUID)
                {
                    _BuildingNow = value;
                }
            }
        }

        public override void SetDR(DataRow dr)
        {
            // Every public field of Floor, including public inherited ones, is read from the
            // column of the same name. Each such column must exist and hold a value assignable to
            // the field type, because FieldInfo.SetValue does not convert.
            FieldInfo[] fields = typeof(Floor).GetFields();
            foreach (FieldInfo f in fields)
                f.SetValue(this, dr[f.Name]);
            // IsLive is parsed from the column's text form, so the stored value must read as
            // "True" or "False".
            IsLive = Convert.ToBoolean(dr["IsLive"].ToString());
        }

        public override void SetDR(IElement ie)
        {
            // Throws InvalidCastException when the element is not a Floor; otherwise every public
            // field of the source's runtime type is copied into this instance.
            Floor u = (Floor)ie;
            FieldInfo[] fields = u.GetType().GetFields();
            foreach (FieldInfo f in fields)
            {
                f.SetValue(this, f.GetValue(u));
            }
        }

        public override string ElementTitle
        {
            get { return ElementGUID.ToString(); }
        }

        public override string ElementType
        {
            get { return this.GetType().ToString(); }
        }

        public override string TableName
        {
            get { return "Floor"; }
        }

        protected override string[] ColumnNames
        {
            // The order must match Values position by position, since the base element pairs them
            // by index.
            get { return new string[] { "FloorGUID", "FloorIndex", "FloorName", "BuildingGUID", "CreateTime", "IsLive" }; }
        }

        protected override object[] Values
        {
            // FloorIndex is written as its decimal string, CreateTime as text in yyyy/MM/dd
            // HH:mm:ss form, and IsLive always as the literal "1".
            get { return new object[] { ElementGUID, FloorIndex.ToString(), FloorName, BuildingGUID, CreateTime.ToString("yyyy/MM/dd HH:mm:ss"), "1" }; }
        }

        public void AddApartment(Apartment apartment)
        {
            try
            {
                // Clearing the cache forces the next Apartments call to recompute. A failure is
                // rethrown as a plain Exception carrying the original's full text, and the cache
                // is then left as it was.
                AddChild(apartment);
                _apartments = null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public void RemoveApartment(Apartment apartment)
        {
            try
            {
                DeleteChild(apartment);
                _apartments = null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }
        /// <summary>
        /// Returns null until Apartments has filled the cache, and again after AddApartment or
        /// RemoveApartment has cleared it.
        /// </summary>
        public Apartment GetApartmentByGUID(string ApartmentGUID)
        {
            if (_apartments != null && _apartments.ContainsKey(ApartmentGUID))
            {
                return _apartments[ApartmentGUID];
            }
            return null;
        }
        /// <summary>
        /// A linear search by Num over the sorted list returns the first match; as a side effect it
        /// fills the apartment cache if it is empty.
        /// </summary>
        public Apartment GetApartmentByNum(string Num, Apartment[] apartments, Structure[] Structures)
        {
            foreach (Apartment g in this.Apartments(apartments, Structures))
            {
                if (g.Num == Num)
                    return g;
            }
            return null;
        }
        
        #region 樓層 comparer

        // build in List sorter
        /// <summary>
        /// 依據 FloorIndex, FloorName 排序樓層
        /// </summary>
        public static int FloorIndexCompare(Floor x, Floor y)
        {
            // Null floors sort before any non-null floor, and two nulls compare equal. Ties on
            // FloorIndex fall back to comparing FloorName strings.
            if (x == null)
            {
                if (y == null)
                    return 0;
                else return -1;
            }
            else
            {
                if (y == null)
                    return 1;
                else
                {
                    int retval = x.FloorIndex.CompareTo(y.FloorIndex);
                    if (retval == 0)
                    {
                        return x.FloorName.CompareTo(y.FloorName);
                    }
                    else return retval;
                }
            }
        }

        public static int BuildingGUIDCompare(Floor x, Floor y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else return -1;
            }
            else
            {
                if (y == null)
                    return 1;
                else
                {
                    // Orders by BuildingGUID, then FloorIndex, then FloorName, so the floors of
                    // one building are contiguous and ascend by level.
                    int retval = x.BuildingGUID.CompareTo(y.BuildingGUID);
                    if (retval == 0)
                    {
                        int floorIndex = x.FloorIndex.CompareTo(y.FloorIndex);
                        if (floorIndex == 0)
                        {
                            return x.FloorName.CompareTo(y.FloorName);
                        }
                        else return floorIndex;
                    }
                    else return retval;
                }
            }
        }

        #endregion

        /// <summary>
        /// Sorts the caller's array in place, then keeps the first floor of each run that shares
        /// BuildingGUID and FloorIndex. For example, floors A/1 "x", A/1 "y", A/2 and B/1 yield A/1
        /// "x", A/2 and B/1.
        /// </summary>
        public static Floor[] GetMonitorFloors(Floor[] origin_floors)
        {
            List<Floor> ret = new List<Floor>();
            int floor_idx = 0;
            string floor_building_guid = "";
            Array.Sort(origin_floors, BuildingGUIDCompare);
            foreach (Floor f in origin_floors)
            {
                // Comparing only with the previously kept floor works because the sort made equal
                // building-and-level pairs adjacent.
                if (floor_idx != f.FloorIndex || floor_building_guid != f.BuildingGUID)
                {
                    ret.Add(f);
                    floor_idx = f.FloorIndex;
                    floor_building_guid = f.BuildingGUID;
                }
            }
            return ret.ToArray();
        }
    }
}
