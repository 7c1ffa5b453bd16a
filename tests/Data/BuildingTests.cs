/*
 * Integration tests for buildings, floors, apartments, residents, gas readings and parking, run
 * against the community database from Db.Community(). Each test makes its own rows with fresh ids
 * from Db.New(), so names, codes and periods cannot match rows left by earlier runs. The tests
 * then look the rows up again through fresh instances or static finders, so values are checked as
 * stored rather than as held in memory. Because the database is shared, assertions pick this
 * test's rows with Single or Contains instead of expecting exact result sets.
 */
using System;
using System.Linq;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 015: buildings, floors, apartments and parking in the community database.
    public class BuildingTests
    {
        /// <summary>
        /// Inserts the user before returning it, so its UserGUID can be referenced by owner,
        /// resident and car rows.
        /// </summary>
        static User NewUser(IDBExe exe, string lastName)
        {
            User user = new User(exe) { UserID = "u" + Db.New(), LastName = lastName, FirstName = "A" };
            user.AddToDB();
            return user;
        }

        /// <summary>
        /// Each row is inserted before it is linked (building and floor before AddFloor, apartment
        /// before AddApartment). The floor has index -2 and name "B2", which the tests later expect
        /// to show as "B2F" and inside the apartment name.
        /// </summary>
        static Apartment NewApartment(IDBExe exe, out Floor floor, out Building building)
        {
            building = new Building(exe) { BuildingName = "B" + Db.New() };
            building.AddToDB();
            floor = new Floor(exe) { FloorIndex = -2, FloorName = "B2" };
            floor.AddToDB();
            building.AddFloor(floor);
            Apartment apartment = new Apartment(exe) { Num = "7", ApartmentCode = Db.New(), HaveGas = true };
            apartment.AddToDB();
            floor.AddApartment(apartment);
            return apartment;
        }

        [Fact]
        public void FloorsAndApartments()
        {
            IDBExe exe = Db.Community();
            Apartment apartment = NewApartment(exe, out Floor floor, out Building building);

            // FloorNow and BuildingNow come from Hierarchy the first time and are saved on the rows.
            Apartment loaded = new Apartment(apartment.ApartmentGUID, exe);
            // The expected name joins the building name, the apartment Num "7" and the floor name
            // "B2" with hyphens.
            Assert.Equal(building.BuildingName + "-7-B2", loaded.ApartmentName);
            // Fresh instances here, so FloorGUID and BuildingGUID must come from the stored rows
            // and not from the objects linked above.
            Assert.Equal(floor.FloorGUID, new Apartment(apartment.ApartmentGUID, exe).FloorGUID);
            Assert.Equal(building.BuildningGUID, new Floor(floor.FloorGUID, exe).BuildingGUID);
            Assert.Equal(apartment.ApartmentGUID, Apartment.GetApartmenetByName(loaded.ApartmentName, exe).ApartmentGUID);
            Assert.Equal(apartment.ApartmentGUID, Apartment.GetApartmentByCode(apartment.ApartmentCode, exe).ApartmentGUID);
            Assert.Equal(apartment.ApartmentGUID, Apartment.GetApartmentByNumFloor("7", floor.FloorGUID, exe).ApartmentGUID);
            // The array also holds an id that matches no row, and Single requires that id to
            // contribute nothing.
            Assert.Equal(apartment.ApartmentGUID, Apartment.GetApartmentByApartmentGUIDArray(new[] { apartment.ApartmentGUID, Db.New() }, exe).Single().ApartmentGUID);

            // Structure rows pair an apartment with its floor and building; Single picks this
            // test's apartment out of the whole database.
            Structure s = Structure.getAllStructure(exe).Single(o => o.ApartmentGUID == apartment.ApartmentGUID);
            Assert.Equal(new object[] { floor.FloorGUID, -2, building.BuildningGUID, building.BuildingName },
                new object[] { s.FloorGUID, s.FloorIndex, s.BuildingGUID, s.BuildingName });
            Assert.Contains(building.BuildningGUID, Building.GetAllBuildings(exe).Select(b => b.BuildningGUID));
            // The test calls this with all structure rows and all floors before it reads Floors
            // from a reloaded building.
            Building.InitialBuilingFloors(exe, Structure.getAllStructure(exe), AElement_GetAllFloors(exe));
            Assert.Equal("B2F", new Building(building.BuildningGUID, exe).Floors.Single().FloorIndexName);
            // Space rows are built from every building and floor and matched here by this test's
            // building.
            Space space = Space.getAllSpace(Building.GetAllBuildings(exe), AElement_GetAllFloors(exe)).Single(o => o.BuildingGUID == building.BuildningGUID);
            Assert.Equal(floor.FloorGUID, space.FloorGUID);

            // A floor added later shows in Floors at once, before it has an apartment too.
            Floor second = new Floor(exe) { FloorIndex = 3, FloorName = "3F", BuildingGUID = building.BuildningGUID };
            second.AddToDB();
            building.AddFloor(second);
            // Ordered by FloorIndex, so -2 comes before 3 and the names read "B2F", then "03F".
            Assert.Equal(new[] { "B2F", "03F" }, new Building(building.BuildningGUID, exe).Floors.OrderBy(f => f.FloorIndex).Select(f => f.FloorIndexName));
            Apartment upper = new Apartment(exe) { Num = "8", FloorGUID = second.FloorGUID };
            upper.AddToDB();
            // Adding an apartment to the second floor must not add a floor entry: the list stays
            // at two.
            Assert.Equal(new[] { "B2F", "03F" }, new Building(building.BuildningGUID, exe).Floors.OrderBy(f => f.FloorIndex).Select(f => f.FloorIndexName));

            // Links are removed child first (apartment from floor, then floor from building);
            // afterwards neither row reports a parent of the given type.
            floor.RemoveApartment(apartment);
            building.RemoveFloor(floor);
            Assert.Empty(apartment.GetParents(typeof(Floor)));
            Assert.Empty(floor.GetParents(typeof(Building)));
        }

        /// <summary>
        /// Loads every Floor through AElement.GetAll, passing true as its second argument; used by
        /// InitialBuilingFloors and Space.getAllSpace above.
        /// </summary>
        static Floor[] AElement_GetAllFloors(IDBExe exe)
        {
            return CALLANO.Data.ElementStructure.AElement.GetAll<Floor>(exe, true);
        }

        [Fact]
        public void ApartmentPeople()
        {
            // One owner, one current tenant and one tenant whose move-out date is yesterday, all
            // on one apartment.
            IDBExe exe = Db.Community();
            Apartment apartment = NewApartment(exe, out _, out _);
            User owner = NewUser(exe, "王"), tenant = NewUser(exe, "李"), gone = NewUser(exe, "陳");
            // Ownership runs from today to DateTime.MaxValue, so it is in force when the apartment
            // is read back.
            new ApartmentOwner(exe, apartment.ApartmentGUID, new[] { owner.UserGUID }, DateTime.Today, DateTime.MaxValue).SaveToDB(exe);
            new Resident(exe) { UserGUID = tenant.UserGUID, ApartmentGUID = apartment.ApartmentGUID, Status = Resident.ResidentStatus.Tenant }.AddToDB();
            new Resident(exe) { UserGUID = gone.UserGUID, ApartmentGUID = apartment.ApartmentGUID, Status = Resident.ResidentStatus.Tenant, MoveOutDate = DateTime.Today.AddDays(-1) }.AddToDB();

            Apartment loaded = new Apartment(apartment.ApartmentGUID, exe);
            Assert.Equal(owner.UserGUID, loaded.AreaOwners.Single().UserGUID);
            // Residents holds only the current tenant; the moved-out tenant is left out.
            Assert.Equal(tenant.UserGUID, loaded.Residents.Single().UserGUID);
            // Members is owner plus current tenant; both sides are sorted because the order of
            // Members is not asserted.
            Assert.Equal(new[] { owner.UserGUID, tenant.UserGUID }.OrderBy(g => g), loaded.Members.Select(u => u.UserGUID).OrderBy(g => g));
            // Three: the owner, the current tenant and the moved-out tenant.
            Assert.Equal(3, loaded.AllMembersAndMoveOut.Length);
            Assert.Equal(apartment.ApartmentGUID, Apartment.GetApartmentByUser(owner, exe).Single().ApartmentGUID);
            // The result is keyed by user GUID; only the tenant's entry is read.
            Assert.Equal(apartment.ApartmentGUID, Apartment.GetApartmentByUserGUIDs(new[] { tenant.UserGUID, gone.UserGUID }, exe)[tenant.UserGUID].Single().ApartmentGUID);
            // A user who has moved out maps to no apartment.
            Assert.Empty(Apartment.GetApartmentByUserGUID(gone.UserGUID, exe));
        }

        [Fact]
        public void GasMeterGaps()
        {
            IDBExe exe = Db.Community();
            // A fresh period, so no Gas rows from earlier runs match it.
            string period = Db.New();
            // Three cases: gas and a reading, gas without a reading, and no gas.
            Apartment metered = new Apartment(exe) { HaveGas = true }, open = new Apartment(exe) { HaveGas = true }, none = new Apartment(exe) { HaveGas = false };
            foreach (Apartment a in new[] { metered, open, none })
                a.AddToDB();
            // The reading is written straight into the Gas table, marked live, for the metered
            // apartment only.
            exe.Insert("Gas", new[] { "ApartmentGUID", "MeterPeriod", "Meter", "IsLive" }, new object[] { metered.ApartmentGUID, period, "12", true });

            // Other apartments in the shared database may also be listed, so the checks below use
            // Contains and DoesNotContain.
            string[] gaps = Apartment.GetUnregisteredGasApartments(period, exe).Select(a => a.ApartmentGUID).ToArray();
            // Only an apartment with gas and no reading for the period counts as unregistered; no
            // gas means it is never listed.
            Assert.Contains(open.ApartmentGUID, gaps);
            Assert.DoesNotContain(metered.ApartmentGUID, gaps);
            Assert.DoesNotContain(none.ApartmentGUID, gaps);
            // The count method must agree with the length of the list for the same period.
            Assert.Equal(gaps.Length, Apartment.GetUnregisteredGasApartmentsLength(period, exe));
            Assert.True(Apartment.IsApartmentUnregisteredGas(open.ApartmentGUID, period, exe));
            Assert.False(Apartment.IsApartmentUnregisteredGas(metered.ApartmentGUID, period, exe));
        }

        [Fact]
        public void ParkingAreasAndCars()
        {
            IDBExe exe = Db.Community();
            // The apartment id is a fresh id with no apartment row behind it; the category gets a
            // fresh suffix so GetCategorys can only find it through this row.
            string apartment = Db.New(), category = "平面" + Db.New();
            ParkingArea area = new ParkingArea(exe) { ApartmentGUID = apartment, Number = "B1-07", Category = category, SquareMeter = 12.5, OwnerCategory = OwnerCategorys.Apartment };
            area.AddToDB();
            User owner = NewUser(exe, "林");
            // Plate is "AB-" followed by the first six characters of a fresh id.
            string plate = "AB-" + Db.New().Substring(0, 6);
            new ParkingAreaCar(exe) { ParkingAreaGUID = area.ParkingAreaGUID, LicensePlate = plate, OwnerGUID = owner.UserGUID, OwnerApartmentGUID = apartment }.AddToDB();

            ParkingArea loaded = ParkingArea.GetParkingAreaByApartment(apartment, exe).Single();
            // The test expects Prefix "B1", the part of Number "B1-07" before the hyphen.
            Assert.Equal(new object[] { "B1-07", category, 12.5, OwnerCategorys.Apartment, "B1" },
                new object[] { loaded.Number, loaded.Category, loaded.SquareMeter, loaded.OwnerCategory, loaded.Prefix });
            // The category is passed without its two leading characters, and the area is still
            // expected to be found.
            Assert.Equal(area.ParkingAreaGUID, ParkingArea.GetParkingAreaByCode("B1-07", category.Substring(2), exe).ParkingAreaGUID);
            Assert.Equal(plate, loaded.Cars.Single().LicensePlate);
            Assert.Equal(plate, ParkingAreaCar.GetParkingAreaCars(new[] { area.ParkingAreaGUID }, exe).Single().LicensePlate);
            // The search text is the plate without "AB-", lower-cased, and still finds the car.
            Assert.Equal(area.ParkingAreaGUID, ParkingAreaCar.GetParkingAreaCars(plate.Substring(3).ToLower(), exe).Single().ParkingAreaGUID);
            Assert.Equal(owner.UserGUID, ParkingAreaCar.GetByOwner(owner.UserGUID, exe).Single().Owner.UserGUID);
            // A fresh feature value, so finding it in GetFeatures proves it came from this save.
            loaded.Feature = "機械" + category;
            loaded.SaveToDB();
            Assert.Equal(loaded.Feature, new ParkingArea(area.ParkingAreaGUID, exe).Feature);
            Assert.Contains(loaded.Feature, ParkingArea.GetFeatures(exe));
            Assert.Contains(category, ParkingArea.GetCategorys(exe));

            // Deletion reports success, then the area is gone both from the apartment lookup and
            // from a raw count of rows with its GUID.
            Assert.True(ParkingArea.DeleteParkingAreas(new[] { area.ParkingAreaGUID }, exe));
            Assert.Empty(ParkingArea.GetParkingAreaByApartment(apartment, exe));
            Assert.Equal(0, exe.QueryScaleData(ParkingArea.TABLE_NAME, new[] { ParkingArea.COL_0_GUID }, new object[] { area.ParkingAreaGUID }));
        }
    }
}
