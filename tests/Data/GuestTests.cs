/*
 * Tests guest handling in the community database: a card visit from start to finish with photos
 * written to a temporary folder, the day and period queries over visits, soft-deleted guests, the
 * parking fee kept as guest extended data, reservations moving through arrival, leave and
 * cancellation with their log entries, and three lookup enumerations saved and reloaded. Each test
 * starts from its own database obtained through Db.Community and takes fresh keys from Db.New.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALLANO.Data.CardCore;
using CALLANO.Data.GuestCore;
using CALLANO.Data.ImmovableCore;
using CALLANO.Data.UserCore;
using CALLANO.DBStructure;
using Sytetro.Database;
using Xunit;

namespace CALLANO.Tests.Data
{
    // 013: walk-in guests with card and photos, the parking fee, reservations and their log, the guest enumerations.
    public class GuestTests
    {
        /// <summary>
        /// Stores a user whose UserID carries a fresh key, so each call gives a distinct ID and a
        /// test can create several users.
        /// </summary>
        static User NewUser(IDBExe exe)
        {
            User user = new User(exe) { UserID = "g" + Db.New(), LastName = "張", FirstName = "三" };
            user.AddToDB();
            return user;
        }

        [Fact]
        public void VisitWithCardAndPhotos()
        {
            IDBExe exe = Db.Community();
            // The guard registers and ends visits; the resident is the person visited.
            User guard = NewUser(exe), resident = NewUser(exe);
            Apartment apartment = new Apartment(exe) { Num = "5" };
            apartment.AddToDB();
            // Makes the resident householder of the apartment, so visits can be counted both by
            // resident and by apartment.
            new Resident(exe) { UserGUID = resident.UserGUID, ApartmentGUID = apartment.ApartmentGUID, Status = Resident.ResidentStatus.Householder }.AddToDB();
            Card card = new Card(exe) { CardCode = Db.New(), CardType = "G" };
            card.AddToDB();
            // The unique temp root holds the photo folder and is deleted with it once the visits
            // end.
            string root = Path.Combine(Path.GetTempPath(), Db.New()), dir = Path.Combine(root, "photos");
            // Two random 16-byte arrays serve as photo contents, so stored images and written
            // files can be compared byte for byte.
            byte[] photo = Guid.NewGuid().ToByteArray(), leaving = Guid.NewGuid().ToByteArray();

            Guest guest = new Guest(exe) { GuestName = "訪客", GuestNum = 2, VisitApartmentGUID = apartment.ApartmentGUID, VisitResident = resident, RegisterUserGUID = guard.UserGUID, GuestCard = card };
            // With the card free, StartVisit hands back the same guest object it was given.
            Assert.Same(guest, Guest.StartVisit(card, photo, dir, guest, exe));
            // The card is in use until the guest leaves.
            Assert.Null(Guest.StartVisit(card, photo, dir, new Guest(exe) { GuestCard = card }, exe));
            // The refusal holds even with no photo or folder, so it depends on the card alone.
            Assert.Null(Guest.StartVisit(card, null, null, new Guest(exe) { GuestCard = card }, exe));
            // The code joins folder and file with '\' (under Mono that is part of the file name).
            Assert.Equal(photo, File.ReadAllBytes(dir + "\\" + guest.GuestGUID + ".jpg"));

            // The open visit for the card loads with its image, register user, resident, apartment
            // and card filled in; one array comparison checks all six at once.
            Guest visiting = Guest.GetGuestByCard(card, exe);
            Assert.Equal(new object[] { guest.GuestGUID, photo, guard.UserGUID, resident.UserGUID, apartment.ApartmentGUID, card.CardGUID },
                new object[] { visiting.GuestGUID, visiting.RegisterImage.DataContent, visiting.RegisterUser.UserGUID, visiting.VisitResident.UserGUID, visiting.VisitApartment.ApartmentGUID, visiting.GuestCard.CardGUID });
            Assert.Equal(1, Guest.GetAllVisiting(resident.UserGUID, exe));
            Assert.Equal(1, Guest.GetAllVisiting(apartment, exe));
            Assert.Contains(guest.GuestGUID, Guest.GetAllVisiting(exe).Select(g => g.GuestGUID));
            // The count query must agree with the length of the full list.
            Assert.Equal(Guest.GetAllVisiting(exe).Length, Guest.GetAllVisitingCount(exe));

            // Finishing by card saves the leaving photo and the guard as the one who ended the
            // visit; afterwards the card has no open visit, so a second finish returns null.
            Guest left = Guest.FinishVisit(card, leaving, dir, exe, guard);
            Assert.Null(Guest.GetGuestByCard(card, exe));
            Assert.Null(Guest.FinishVisit(card, null, null, exe, guard));
            // Reloading by GUID shows what FinishVisit stored: the leaving image, the
            // unregistering user and a leave time.
            Guest done = new Guest(guest.GuestGUID, exe);
            Assert.Equal(new object[] { leaving, guard.UserGUID, true }, new object[] { done.UnregisterImage.DataContent, done.UnRegisterUser.UserGUID, done.LeaveTime.HasValue });
            Assert.True(File.Exists(dir + "\\" + guest.GuestGUID + "_Finish.jpg"));
            Assert.Equal(0, Guest.GetAllVisiting(apartment, exe));
            // Once the visit is over the same card can start a new one, here naming only the
            // apartment.
            Assert.NotNull(Guest.StartVisit(card, photo, dir, new Guest(exe) { GuestCard = card, VisitApartmentGUID = apartment.ApartmentGUID }, exe));
            // This overload takes the guest itself and works without photo or folder; it frees the
            // card again before the temp folder goes.
            Guest.FinishVisit(Guest.GetGuestByCard(card, exe), null, null, exe, guard);
            Directory.Delete(root, true);

            // The visitor queries.
            Assert.Contains(guest.GuestGUID, Guest.GetTodayGuest(exe).Select(g => g.GuestGUID));
            // Both of today's visits count for the apartment.
            Assert.Equal(2, Guest.GetTodayGuestByApartment(apartment.ApartmentGUID, exe).Length);
            // The second visit named only the apartment, yet the query by resident also returns
            // it.
            Assert.Equal(2, Guest.GetTodayGuestByUser(resident.UserGUID, exe).Length);
            // Registering guests does not make the guard a visited user.
            Assert.Empty(Guest.GetTodayGuestByUser(guard.UserGUID, exe));
            Assert.Empty(Guest.GetPassGuestByApartment(apartment.ApartmentGUID, TimeSpan.FromDays(3), exe));
            Assert.Contains(guest.GuestGUID, Guest.GetGuest(DateTime.Today, DateTime.Today.AddDays(1), exe).Select(g => g.GuestGUID));
            Assert.Contains(guest.GuestGUID, Guest.GetGuests(exe, DateTime.Today, DateTime.Now.AddMinutes(1)).Select(g => g.GuestGUID));
            Assert.Equal(Guest.GetGuests(exe, DateTime.Today, DateTime.Now.AddMinutes(1)).Length, Guest.GetGuestCount(exe, DateTime.Today, DateTime.Now.AddMinutes(1)));
            // Today's day of the month appears among the days that had guests.
            Assert.Contains(DateTime.Today.Day, Guest.GetHasGuestDate(exe, DateTime.Today.Year, DateTime.Today.Month));
            Assert.True(Guest.GetFirstGuestEnterTime(exe) <= guest.EnterTime);
        }

        [Fact]
        public void TodayLeavesOutDeletedGuests()
        {
            IDBExe exe = Db.Community();
            // Both guests entered yesterday and neither has a leave time.
            Guest stayed = new Guest(exe) { GuestName = "昨日", EnterTime = DateTime.Today.AddDays(-1) }, deleted = new Guest(exe) { GuestName = "刪除", EnterTime = DateTime.Today.AddDays(-1) };
            stayed.AddToDB();
            deleted.AddToDB();
            deleted.DeleteToDB();

            // Today's guests include yesterday's guest who has not left, but leave out the deleted
            // one.
            string[] today = Guest.GetTodayGuest(exe).Select(g => g.GuestGUID).ToArray();
            Assert.Contains(stayed.GuestGUID, today);
            Assert.DoesNotContain(deleted.GuestGUID, today);
            // Asking by a date goes by the day of entry, so a guest from yesterday is not among
            // today's.
            Assert.DoesNotContain(stayed.GuestGUID, Guest.GetSpecifiedDateGuest(exe, DateTime.Today).Select(g => g.GuestGUID));
        }

        [Fact]
        public void ParkingFeeRecord()
        {
            IDBExe exe = Db.Community();
            Guest guest = new Guest(exe) { GuestName = "停車" };
            guest.AddToDB();
            string handler = Db.New();
            // A guest without a stored fee reads null.
            Assert.Null(guest.ParkingFeeRecord);

            // Setting the property on a fresh instance writes the record, as the reload in the
            // next line shows.
            new Guest(guest.GuestGUID, exe).ParkingFeeRecord = new ParkingExtendedData(exe, guest.GuestGUID, handler) { Fee = 50, Annotation = "臨停" };
            Guest loaded = new Guest(guest.GuestGUID, exe);
            ParkingExtendedData fee = loaded.ParkingFeeRecord;
            // The fee reads back as a double.
            Assert.Equal(new object[] { 50.0, "臨停", handler }, new object[] { fee.Fee, fee.Annotation, fee.HandlerGUID });
            fee.Fee = 80;
            // Writing the changed record back replaces the stored fee; the reload finds 80.
            new Guest(guest.GuestGUID, exe).ParkingFeeRecord = fee;
            Assert.Equal(80.0, new Guest(guest.GuestGUID, exe).ParkingFeeRecord.Fee);

            // Deleting through a freshly loaded record reports success and leaves no parking fee
            // entry for the guest.
            Assert.True(new Guest(guest.GuestGUID, exe).ParkingFeeRecord.DeleteToDB());
            Assert.Null(GuestExtendedData.GetGuestExtendedDataByType(guest.GuestGUID, GuestExtendedDataType.ParkingFee, exe));
        }

        [Fact]
        public void ReservationStates()
        {
            IDBExe exe = Db.Community();
            User resident = NewUser(exe), guard = NewUser(exe);
            // Both keys are fresh and back no stored rows; they serve as apartment and guest
            // identifiers.
            string apartment = Db.New(), guest = Db.New();
            using (DbSession db = exe.ToSession())
            {
                GuestReservation r = GuestReservation.AddReservation(resident, null, DateTime.Today.AddDays(1), "1860", "客人", 0, 2, "ABC-123", "", apartment, resident.UserGUID, GuestReservation.FROM_MOBILE_RESERVATION, db);
                GuestReservation c = GuestReservation.AddReservationAtCenter(resident, null, DateTime.Today.AddDays(2), "0930", "", 0, 1, "", "", apartment, resident.UserGUID, guard, GuestReservation.FROM_CENTER_RESERVATION, db);
                GuestReservation old = GuestReservation.AddReservation(resident.UserGUID, apartment, DateTime.Today.AddDays(-1), "2400", "", 0, 1, "", "", apartment, "", GuestReservation.FROM_HOME_RESERVATION, "", db);
                // The first period reads back as a word, the other two as hours and minutes with a
                // colon; r is reloaded so the stored value is checked.
                Assert.Equal(new[] { "下午", "09:30", "24:00" }, new[] { new GuestReservation(r.guid, db).arrivePeroidDescription, c.arrivePeroidDescription, old.arrivePeroidDescription });

                // Arrival ties the guest key to the reservation, which both overloads of
                // IsGuestFromReservation and the log by guest then reflect; the list overload
                // returns only the keys that came from a reservation.
                GuestReservation.SetReservationArrival(guard.UserGUID, guest, r.guid, GuestReservation.FROM_CENTER_VISIT, db);
                Assert.Equal(GuestReservation.ReservationStatus.Arrive, new GuestReservation(r.guid, db).status);
                Assert.True(GuestReservation.IsGuestFromReservation(exe, guest));
                Assert.Equal(new[] { guest }, GuestReservation.IsGuestFromReservation(db, new List<string> { guest, Db.New() }));
                Assert.Equal(r.guid, GuestReservationLog.getLogByGuestGUID(guest, exe).GuestReservationGUID);
                GuestReservation.SetReservationLeave(guard.UserGUID, r.guid, db);
                Assert.Equal(GuestReservation.ReservationStatus.Leave, new GuestReservation(r.guid, db).status);

                // Cancelling removes the reservation: loading it throws and cancelling it again
                // throws.
                GuestReservation.CancelReservation(resident.UserGUID, c.guid, GuestReservation.FROM_MOBILE_CANCEL, db);
                Assert.ThrowsAny<Exception>(() => new GuestReservation(c.guid, db));
                Assert.ThrowsAny<Exception>(() => GuestReservation.CancelReservation(resident.UserGUID, c.guid, "", db));
                // The cancel log entry keeps the cancellation source as its description.
                Assert.Equal(GuestReservation.FROM_MOBILE_CANCEL, GuestReservationLog.getLogByGuestReservationGUID(c.guid, GuestReservationLogEvent.Cancel, exe).Single().Description);
                // Both stored reservations logged a Reservation event.
                Assert.Equal(2, GuestReservationLog.getLogByGuestReservationGUIDs(new[] { r.guid, c.guid }, GuestReservationLogEvent.Reservation, exe).Length);

                // The cancelled reservation is gone, leaving r and then old for the resident.
                Assert.Equal(new[] { r.guid, old.guid }, GuestReservation.QueryGuestReservationByUserGUID(db, resident.UserGUID).Select(o => o.guid));
                Assert.Equal(r.guid, GuestReservation.QueryGuestReservationByUserGUID(db, resident.UserGUID, new[] { GuestReservation.ReservationStatus.Leave }).Single().guid);
                Assert.Equal(2, GuestReservation.QueryGuestReservationByApartmentGUID(exe, apartment).Length);
                Assert.Equal(old.guid, GuestReservation.QueryGuestReservationByApartmentGUIDs(exe, new List<string> { apartment }, new[] { GuestReservation.ReservationStatus.Reservation }).Single().guid);
                Assert.Contains(r.guid, GuestReservation.QueryGuestReservationByDate(exe, DateTime.Today.AddDays(1)).Select(o => o.guid));
                // Both bounds are inclusive, and the following calls show that a null bound leaves
                // that side open.
                Assert.Equal(new[] { r.guid, old.guid }, GuestReservation.GetSpecifiedDurationGuestByApartment(exe, apartment, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).Select(o => o.guid));
                Assert.Equal(new[] { r.guid }, GuestReservation.GetSpecifiedDurationGuestByApartment(exe, apartment, DateTime.Today, null).Select(o => o.guid));
                Assert.Equal(new[] { old.guid }, GuestReservation.GetSpecifiedDurationGuestByApartment(exe, apartment, null, DateTime.Today).Select(o => o.guid));
                Assert.Equal(2, GuestReservation.GetSpecifiedDurationGuestByApartment(exe, apartment, null, null).Length);

                // Asking by status cancels the reservations whose day has passed.
                GuestReservation[] open = GuestReservation.QueryGuestReservationByStatus(guard, new[] { GuestReservation.ReservationStatus.Reservation, GuestReservation.ReservationStatus.Leave });
                // The still-open reservation is returned, while the one for yesterday is not.
                Assert.Contains(r.guid, open.Select(o => o.guid));
                Assert.DoesNotContain(old.guid, open.Select(o => o.guid));
                // The cancellation is logged against the guard passed to the query.
                Assert.Equal(guard.UserGUID, GuestReservationLog.getLogByGuestReservationGUID(old.guid, GuestReservationLogEvent.Cancel, exe).Single().ActionUserGUID);
                // After that only r remains for the resident.
                Assert.Equal(new[] { r.guid }, GuestReservation.QueryGuestReservationByUserGUID(db, resident.UserGUID).Select(o => o.guid));
            }
        }

        [Fact]
        public void Enumerations()
        {
            IDBExe exe = Db.Community();
            GuestNoteEnumer notes = new GuestNoteEnumer(exe);
            IDTypeEnumer ids = new IDTypeEnumer(exe);
            GuestTypeEnumer types = new GuestTypeEnumer(exe);
            // Each Add pairs a text with a number and reports success.
            Assert.True(notes.Add("送貨", 1) && ids.Add("身分證", 1) && types.Add("廠商", 2));
            using (DbSession db = exe.ToSession())
                Assert.True(notes.Save(db) && ids.Save(db) && types.Save(db));

            // Reloaded enumerations map each number back to its text.
            Assert.Equal(new[] { "送貨", "身分證", "廠商" }, new[] { new GuestNoteEnumer(exe)[1], new IDTypeEnumer(exe)[1], new GuestTypeEnumer(exe)[2] });
            // RemoveAll clears only the note enumeration; the ID types stay, and their indexer
            // also maps text to number.
            GuestNoteEnumer.RemoveAll(exe);
            Assert.Empty(new GuestNoteEnumer(exe).Keys);
            Assert.Equal(1, new IDTypeEnumer(exe)["身分證"]);
        }
    }
}
