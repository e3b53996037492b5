using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using LorroTix.CSE.Client.Common;
using LorroTix.CSE.Client.Cloud.Interfaces;
using LorroTix.CSE.Client.Storage;
using LorroTix.CSE.Client.Cloud.Exceptions;
using LorroTix.Core;
using LorroTix.Core.Extensions;

namespace LorroTix.CSE.Client.Cloud
{
    /// <summary>
    /// Represents a cloud product license
    /// </summary>
    /// <seealso cref="CloudProduct"/>
    /// <seealso cref="LocalProduct"/>
    [System.Diagnostics.DebuggerDisplay("IsEmpty = {IsEmpty}, IsValid = {IsValid}")]
    public class CloudProductLicense : StorableBase
    {
        private const string LicenseValueName = "License";

        private readonly LorroTix.Core.WeakReference<CloudProduct> m_product;
        private LorroTix.DTO.Licensing.ComputerLicenseTerms m_licenseTerms;
        private string m_xmlLicense;
        private bool m_isEmpty;

        /// <summary>Gets associated in-foce managed cloud product</summary>
        public CloudProduct Product
        {
            get { return m_product.Target; }
        }

        /// <summary>
        /// Gets a value indicateing if no license is imported or if the license is deleted
        /// </summary>
        /// <remarks>If license is empty then the values of all properties will be invalid and/or will throw exceptions on read</remarks>
        /// <seealso cref="Terms"/>
        /// <seealso cref="XmlLicense"/>
        /// <seealso cref="IsValid"/>
        public bool IsEmpty
        {
            // Also empty when a delete left the XML as an empty string, so the flag and the stored
            // text cannot disagree in favour of a license.
            get { return m_isEmpty || String.IsNullOrEmpty(m_xmlLicense); }
        }

        /// <summary>Gets the terms contained in the XML license</summary>
        /// <seealso cref="IsEmpty"/>
        public LorroTix.DTO.Licensing.ComputerLicenseTerms Terms
        {
            get { return IsEmpty ? null : m_licenseTerms; }
        }

        /// <summary>Gets a raw-XML string of the applied license</summary>
        /// <seealso cref="IsEmpty"/>
        public string XmlLicense
        {
            get { return IsEmpty ? null : m_xmlLicense; }
        }

        /// <summary>Gets a value indiciating if the license is valid, given the flags: StartDate, ExpiryDate, NextCheckInDate, NeverExpires, NeverCheckIn</summary>
        /// <remarks>For subscription licensing, it is better to access CloudProductLicense.IsValid and CloudProductSubscription.IsValidToUse</remarks>
        public bool IsValid
        {
            get
            {
                // Every check below reads Terms, which is null while empty, so this guard must
                // stay first.
                if (IsEmpty) return false;
                // Only an acquired, paid license counts; any other status or type is invalid even
                // inside its dates.
                if (Terms.Status != DTO.Licensing.LicenseStatus.Acquired || Terms.Type != DTO.Licensing.LicenseType.Paid)
                {
                    return false;
                }
                if (!IsStarted || IsExpired) return false;
                return !IsCheckInExpired;
            }
        }

        /// <summary>Gets the <see cref="DateTime"/> of when the license will expire</summary>
        /// <remarks>If NeverExpires and NeverCheckIn are both flagged in the license terms then this property will return DateTime.MaxValue</remarks>
        /// <remarks>DateTime.MaxValue == DateTime.MaxValue.ToLocalTime()</remarks>
        public DateTime ValidUntil
        {
            get
            {
                // An invalid license reports DateTime.MinValue, so callers comparing against now
                // see it as already ended.
                if (!IsValid) return DateTime.MinValue;

                if (this.NeverCheckIn && this.NeverExpires) return DateTime.MaxValue;

                DateTime exp = this.ExpiryDateTimeInLocal;
                DateTime checkInExp = this.NextCheckInExpiryDateTimeInLocal;

                // The earlier of the two deadlines wins. For example, expiry on the 30th with a
                // check-in due on the 10th gives the 10th.
                return (!this.NeverCheckIn && checkInExp < exp) ? checkInExp : exp;
            }
        }

        /// <summary>Gets the value indicating whether the license never expires or has an expiry date</summary>
        public bool NeverExpires
        {
            get { return this.Terms.NeverExpires; }
        }

        /// <summary>Gets the value indicating whether the license requires a check-in at some point</summary>
        public bool NeverCheckIn
        {
            get { return this.Terms.NeverCheckIn; }
        }

        /// <summary>Gets the wall-clock time of the now time in the customer timezone</summary>
        public DateTime NowInCustomerTimeZone
        {
            get
            {
                // With no terms there is no customer time zone, so the machine's local time is
                // used.
                if (IsEmpty) return DateTime.Now;

                // FindSystemTimeZoneById throws if the license names a zone this machine does not
                // know.
                TimeZoneInfo customerTz = TimeZoneInfo.FindSystemTimeZoneById(this.Terms.TimeZoneId);
                DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, customerTz);

                return now;
            }
        }

        /// <summary>Gets the wall-clock time of the license start time</summary>
        public DateTime StartDateTimeInLocal
        {
            get
            {
                // MaxValue here means an empty license never appears to start.
                if (IsEmpty) return DateTime.MaxValue;

                TimeZoneInfo localTz = TimeZoneInfo.Local;
                TimeZoneInfo customerTz = TimeZoneInfo.FindSystemTimeZoneById(this.Terms.TimeZoneId);
                DateTime inTime = Terms.StartDate;

                return TimeZoneInfo.ConvertTime(inTime, customerTz, localTz);
            }
        }

        /// <summary>Gets the wall-clock time of the license expiry time</summary>
        public DateTime ExpiryDateTimeInLocal
        {
            get
            {
                if (IsEmpty) return DateTime.MaxValue;
                
                //Gets the full 24hour date, rather then 12 am of the next day
                DateTime effectiveExpiryDate = this.Terms.ExpiryDate.Date.AddDays(1);

                return TimeZoneInfo.ConvertTime(
                    effectiveExpiryDate,
                    TimeZoneInfo.FindSystemTimeZoneById(this.Terms.TimeZoneId),
                    TimeZoneInfo.Local
                );
            }
        }

        /// <summary>
        /// Check-in deadline converted from the customer zone to this machine's local time;
        /// MaxValue when empty.
        /// </summary>
        public DateTime NextCheckInExpiryDateTimeInLocal
        {
            get
            {
                if (IsEmpty) return DateTime.MaxValue;

                return TimeZoneInfo.ConvertTime(
                    this.Terms.NextCheckInExpiryDateTime,
                    TimeZoneInfo.FindSystemTimeZoneById(this.Terms.TimeZoneId),
                    TimeZoneInfo.Local
                );
            }
        }

        /// <summary>Gets a value indicating whether this license is valid given it's start time and the current time in the customer's time zone</summary>
        /// <seealso cref="StartDateTimeInLocal"/>
        /// <seealso cref="NowInCustomerTimeZone"/>
        public bool IsStarted
        {
            // Both sides are wall-clock times in the customer zone, so the machine's own zone does
            // not shift the start. Terms must be non-null here.
            get { return NowInCustomerTimeZone >= this.Terms.StartDate; }
        }

        /// <summary>
        /// Gets a value indicating whether the current date in the customer's time zone is past the expiry date
        /// </summary>
        /// <remarks>
        /// This takes into account the time zone of the license.
        /// </remarks>
        public bool IsExpired
        {
            get
            {
                // Whole dates are compared, so the license is still unexpired on its expiry date
                // and expires only once the customer date moves past it.
                return this.NeverExpires ?
                       false :
                       (NowInCustomerTimeZone.Date > this.Terms.ExpiryDate.Date);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the periodic check-in deadline has passed
        /// </summary>
        /// <remarks>
        /// This takes into account the time zone of the license.
        /// </remarks>
        public bool IsCheckInExpired
        {
            get
            {
                // Empty is checked first because NeverCheckIn reads Terms.
                if (IsEmpty || NeverCheckIn) return false;
                return NowInCustomerTimeZone > this.Terms.NextCheckInExpiryDateTime;
            }
        }

        /// <inheritdoc />
        public override string StorageName
        {
            // An empty name maps the license onto its parent's storage location rather than onto a
            // sub-storage.
            get { return String.Empty; }
        }

        /// <inheritdoc />
        public override IEnumerable<IStorable> Child
        {
            get { return Enumerable.Empty<IStorable>(); }
        }

        internal CloudProductLicense
        (
            IStorageFactory parentStorageFactory,
            CloudProduct cloudProduct
        )
        {
            // A new license starts empty until an import supplies terms.
            m_isEmpty = true;
            // The license holds only a weak reference to its product, so Product can return null
            // once the product is gone.
            m_product = new LorroTix.Core.WeakReference<CloudProduct>(cloudProduct);

            SetParentStorageFactory(parentStorageFactory);
        }

        protected override bool ImportImpl(IStorage storage)
        {
            byte[] licenseBytes;
            string xmlLicense = string.Empty;
            // A missing stored value is imported as an empty string, which clears the license.
            if (storage.TryGetBinary(LicenseValueName, out licenseBytes))
            {
                xmlLicense = Encoding.UTF8.GetString(licenseBytes);
            }

            // save is false because the data was just read from storage and does not need writing
            // back.
            return TryImport(xmlLicense, false);
        }

        protected override void ExportImpl(IStorage storage)
        {
            // XmlLicense is null while empty, so an empty license removes the stored value rather
            // than writing blank text.
            if (XmlLicense != null)
                storage.SetBinary(LicenseValueName, Encoding.UTF8.GetBytes(XmlLicense));
            else
                storage.Delete(LicenseValueName);
        }

        internal bool TryImport(string xmlLicense, bool save)
        {
            // Null or empty input means removal and counts as success.
            if (string.IsNullOrEmpty(xmlLicense))
            {
                Delete(save);
                return true;
            }

            try
            {
                // The serializer is built with DSA parameters, which suggests it checks a
                // signature on the XML; any failure from it or from the mismatch checks below
                // returns false.
                DTO.Serialization.ComputerLicenseSerializer serializer = 
                    new DTO.Serialization.ComputerLicenseSerializer(Configuration.GetDsaParameters());

                var computerLicenseTerms = serializer.Deserialize(xmlLicense);

                // State is only replaced after deserialization succeeds, so a rejected license
                // leaves the previous one in place.
                Import(computerLicenseTerms, xmlLicense, save);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private void Import
        (
            DTO.Licensing.ComputerLicenseTerms computerLicenseTerms, 
            string xmlLicense, 
            bool save
        )
        {
            var cprUuid = Computer.Instance.Id;

            byte[] cuid = cprUuid.ToByteArray();
            byte[] luid = computerLicenseTerms.ComputerId.ToByteArray();

            // Compared byte for byte against this computer's id; a license issued for another
            // machine is rejected.
            if (!luid.AreEqual(cuid))
            {
                throw new ComputerIdMismatchException(
                    String.Format(
                        "Licensed computer Uuid: {0}, actual computer Uuid: {1}",
                        computerLicenseTerms.ComputerId,
                        cprUuid
                    )
                );
            }

            if (computerLicenseTerms.ProductId != Product.Uuid)
            {
                throw new ProductMismatchException(
                    String.Format(
                        "License product: {0}, actual product: {1}",
                        computerLicenseTerms.ProductId,
                        Product.Uuid
                    )
                );
            }

            // These fields are assigned only after both identity checks pass.
            m_licenseTerms = computerLicenseTerms;
            m_xmlLicense = xmlLicense;
            m_isEmpty = false;

            LicenseChanged(save);
        }

        /// <summary>
        /// Clears the imported informationfrom memory and storage
        /// </summary>
        internal void Delete(bool save)
        {
            m_isEmpty = true;
            m_licenseTerms = null;
            m_xmlLicense = string.Empty;

            if (save == false)
                return;

            // Delete clears the whole storage of the license. Because the storage name is empty,
            // that is the storage passed in as the parent.
            using (var storage = StorageFactory.Create(StorageAccess.ReadWrite))
            {
                storage.Clear();
                storage.Commit();
            }
        }

        /// <summary>
        /// Called when License change. This method update product name according to the license 
        /// and saves it to the persistent storage if nessesary.
        /// </summary>
        /// <param name="save">
        /// Sets a value indicating whether the product should be saved to the persistent storage
        /// </param>
        protected virtual void LicenseChanged(bool save)
        {
            if (save)
            {
                // The save is non-recursive because the license has no children. Setting Name,
                // unlike NameInternal, presumably also persists the product name.
                Save(false);
                Product.Name = Terms.Product;
            }
            else
            {
                Product.NameInternal = Terms.Product;
            }
        }
    }
}
