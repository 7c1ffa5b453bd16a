/*
 * Carries a community's column values as public string fields, including numbers, coordinates,
 * times and the live flag. It has no behaviour, parsing or validation of its own.
 */
using CALLANO.DBStructure;
using CALDERIX.Utility;
using Sytetro.Net.SocketUtility;
using CALLANO.Data.ElementStructure;

namespace Sytetro.Data.CommunityCore
{
    public class CommunityPack
    {
        public string CommunityGUID;
        public string Name;
        public string Description;
        public string ConnString;
        public string LocalConnString;
        public string AdministrativeRegion;
        public string Address;
        public string Telephone;
        public string Fax;
        public string SectorNumber;
        public string BaseArea;
        public string BuildingCount;
        public string OngroundFloorCount;
        public string UndergroundFloorCount;
        public string ResidentCount;
        public string CommonBasedArea;
        public string AgreeCommonBasedArea;
        public string AgreeSpecialBasedArea;
        public string ParkingLotCount;
        public string MachineParkingLotCount;
        public string BikeParkingLotCount;
        public string ZipCode;
        public string Area;
        public string SerialNum;
        public string UrlStr;
        /// <summary>
        /// Times are plain text here, so their format is whatever the code filling the pack writes.
        /// </summary>
        public string UpdateTime;
        public string CreateTime;
        public string Applications;
        public string Builder;
        public string LatitudeE6;
        public string LongitudeE6;
        public string Direction360;
        public string PrefWeb;
        public string IsLive;
    }
}
