/*
 * Holds a contact's data split into groups: names, email and fax entries, phone numbers, postal
 * addresses, work, personal, photo and user fields, each as a class of plain properties. Every
 * property reads and writes its own private field with no checks, so any value, including null, is
 * stored as given. String fields start as empty strings, so an untouched group reads as blanks
 * rather than nulls. The email and fax slots start null, and the three postal addresses start as
 * fresh empty objects. Only the Address property of a postal address derives its value from other
 * fields.
 */
using Ixsazo.Mail.Common;
using StringTables;

namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Contact name fields.
/// </summary>
public class MailApiContactNamePropertySet
{
	public string DisplayName
	{
		get => displayName;
		set => displayName = value;
	}

	public string GivenName
	{
		get => givenName;
		set => givenName = value;
	}

	public string Surname
	{
		get => surname;
		set => surname = value;
	}

	public string MiddleName
	{
		get => middleName;
		set => middleName = value;
	}

	public string DisplayNamePrefix
	{
		get => displayNamePrefix;
		set => displayNamePrefix = value;
	}

	public string Generation
	{
		get => generation;
		set => generation = value;
	}

	public string Nickname
	{
		get => nickname;
		set => nickname = value;
	}

	public string Initials
	{
		get => initials;
		set => initials = value;
	}

	public string FileUnder
	{
		get => fileUnder;
		set => fileUnder = value;
	}

	/// <summary>
	/// All nine name fields start empty, so a new set returns blanks, never null, until a caller
	/// assigns null explicitly.
	/// </summary>
	private string displayName = string.Empty;

	private string givenName = string.Empty;

	private string surname = string.Empty;

	private string middleName = string.Empty;

	private string displayNamePrefix = string.Empty;

	private string generation = string.Empty;

	private string nickname = string.Empty;

	private string initials = string.Empty;

	private string fileUnder = string.Empty;
}

/// <summary>
/// Email and fax address containers.
/// </summary>
public class MailApiContactElectronicAddressPropertySet
{
	public MailApiContactElectronicAddress Email1
	{
		get => email1;
		set => email1 = value;
	}

	public MailApiContactElectronicAddress Email2
	{
		get => email2;
		set => email2 = value;
	}

	public MailApiContactElectronicAddress Email3
	{
		get => email3;
		set => email3 = value;
	}

	public MailApiContactElectronicAddress BusinessFax
	{
		get => businessFax;
		set => businessFax = value;
	}

	public MailApiContactElectronicAddress HomeFax
	{
		get => homeFax;
		set => homeFax = value;
	}

	public MailApiContactElectronicAddress PrimaryFax
	{
		get => primaryFax;
		set => primaryFax = value;
	}

	/// <summary>
	/// The six slots have no initialiser, so each is null until assigned; a caller reading
	/// Email1.EmailAddress on a new set must check the slot first.
	/// </summary>
	private MailApiContactElectronicAddress email1;

	private MailApiContactElectronicAddress email2;

	private MailApiContactElectronicAddress email3;

	private MailApiContactElectronicAddress businessFax;

	private MailApiContactElectronicAddress homeFax;

	private MailApiContactElectronicAddress primaryFax;
}

/// <summary>
/// A single email/fax address entry.
/// </summary>
public class MailApiContactElectronicAddress
{
	public string EmailAddress
	{
		get => emailAddress;
		set => emailAddress = value;
	}

	public string DisplayName
	{
		get => displayName;
		set => displayName = value;
	}

	public string AddressType
	{
		get => addressType;
		set => addressType = value;
	}

	private string emailAddress = string.Empty;

	private string displayName = string.Empty;

	/// <summary>
	/// This initial type is kept only by the parameterless constructor. The other constructor
	/// overwrites it with its own addressType argument, which is "SMTP" when omitted.
	/// </summary>
	private string addressType = StringTable.exo();

	public MailApiContactElectronicAddress()
	{
	}

	/// <summary>
	/// Assigns through the setters, so an explicit null passed for any argument is stored as null
	/// rather than replaced by a default.
	/// </summary>
	public MailApiContactElectronicAddress(string emailAddress, string displayName = "", string addressType = "SMTP")
	{
		EmailAddress = emailAddress;
		DisplayName = displayName;
		AddressType = addressType;
	}
}

/// <summary>
/// Telephone numbers.
/// </summary>
public class MailApiContactTelephonePropertySet
{
	public string PrimaryTelephoneNumber
	{
		get => primaryTelephoneNumber;
		set => primaryTelephoneNumber = value;
	}

	public string BusinessTelephoneNumber
	{
		get => businessTelephoneNumber;
		set => businessTelephoneNumber = value;
	}

	public string Business2TelephoneNumber
	{
		get => business2TelephoneNumber;
		set => business2TelephoneNumber = value;
	}

	public string HomeTelephoneNumber
	{
		get => homeTelephoneNumber;
		set => homeTelephoneNumber = value;
	}

	public string Home2TelephoneNumber
	{
		get => home2TelephoneNumber;
		set => home2TelephoneNumber = value;
	}

	public string MobileTelephoneNumber
	{
		get => mobileTelephoneNumber;
		set => mobileTelephoneNumber = value;
	}

	public string CompanyMainTelephoneNumber
	{
		get => companyMainTelephoneNumber;
		set => companyMainTelephoneNumber = value;
	}

	public string AssistantTelephoneNumber
	{
		get => assistantTelephoneNumber;
		set => assistantTelephoneNumber = value;
	}

	/// <summary>
	/// All eight numbers start as empty strings and are free text: nothing here checks or
	/// normalises their format.
	/// </summary>
	private string primaryTelephoneNumber = string.Empty;

	private string businessTelephoneNumber = string.Empty;

	private string business2TelephoneNumber = string.Empty;

	private string homeTelephoneNumber = string.Empty;

	private string home2TelephoneNumber = string.Empty;

	private string mobileTelephoneNumber = string.Empty;

	private string companyMainTelephoneNumber = string.Empty;

	private string assistantTelephoneNumber = string.Empty;
}

/// <summary>
/// Physical addresses (work, home, other).
/// </summary>
public class MailApiContactPhysicalAddressPropertySet
{
	public MailApiContactPhysicalAddress WorkAddress
	{
		get => workAddress;
		set => workAddress = value;
	}

	public MailApiContactPhysicalAddress HomeAddress
	{
		get => homeAddress;
		set => homeAddress = value;
	}

	public MailApiContactPhysicalAddress OtherAddress
	{
		get => otherAddress;
		set => otherAddress = value;
	}

	/// <summary>
	/// Each address starts as its own empty object, so chains such as WorkAddress.City can be read
	/// on a new set without a null check. Assigning null to a property replaces that object and
	/// makes such chains fail.
	/// </summary>
	private MailApiContactPhysicalAddress workAddress = new MailApiContactPhysicalAddress();

	private MailApiContactPhysicalAddress homeAddress = new MailApiContactPhysicalAddress();

	private MailApiContactPhysicalAddress otherAddress = new MailApiContactPhysicalAddress();
}

public class MailApiContactPhysicalAddress
{
	public string Street
	{
		get => street;
		set => street = value;
	}

	public string City
	{
		get => city;
		set => city = value;
	}

	public string StateOrProvince
	{
		get => stateOrProvince;
		set => stateOrProvince = value;
	}

	public string PostalCode
	{
		get => postalCode;
		set => postalCode = value;
	}

	public string Country
	{
		get => country;
		set => country = value;
	}

	public string PostOfficeBox
	{
		get => postOfficeBox;
		set => postOfficeBox = value;
	}

	/// <summary>
	/// Convenience getter/setter combining <see cref="Street"/> and the
	/// other fields into a single readable address.
	/// </summary>
	public string Address
	{
		// Joins Street, City, StateOrProvince, PostalCode and Country in that order, using the
		// StringTable separators between them. Trim then strips commas and spaces only from the
		// two ends. Separators around blank fields in the middle stay in place, and end separators
		// are removed only as far as they consist of those two characters.
		get => $"{Street}{StringTable.fdo()}{City}{StringTable.fdo()}{StateOrProvince}{StringTable.ffx()}{PostalCode}{StringTable.fdo()}{Country}".Trim(',', ' ');
		// Writing Address sets only Street and leaves the other fields unchanged. Reading it back
		// therefore returns the written text followed by any City, state, code and country already
		// stored, not the text alone.
		set => Street = value;
	}

	private string street = string.Empty;

	private string city = string.Empty;

	private string stateOrProvince = string.Empty;

	private string postalCode = string.Empty;

	private string country = string.Empty;

	/// <summary>
	/// PostOfficeBox is not included in the composed Address string, so it has to be read on its
	/// own.
	/// </summary>
	private string postOfficeBox = string.Empty;
}

/// <summary>
/// Company/organisation fields.
/// </summary>
public class MailApiContactProfessionalPropertySet
{
	public string CompanyName
	{
		get => companyName;
		set => companyName = value;
	}

	public string Title
	{
		get => title;
		set => title = value;
	}

	public string DepartmentName
	{
		get => departmentName;
		set => departmentName = value;
	}

	public string OfficeLocation
	{
		get => officeLocation;
		set => officeLocation = value;
	}

	public string ManagerName
	{
		get => managerName;
		set => managerName = value;
	}

	public string Assistant
	{
		get => assistant;
		set => assistant = value;
	}

	public string Profession
	{
		get => profession;
		set => profession = value;
	}

	/// <summary>
	/// All seven work fields start as empty strings and are stored exactly as given.
	/// </summary>
	private string companyName = string.Empty;

	private string title = string.Empty;

	private string departmentName = string.Empty;

	private string officeLocation = string.Empty;

	private string managerName = string.Empty;

	private string assistant = string.Empty;

	private string profession = string.Empty;
}

/// <summary>
/// Personal details.
/// </summary>
public class MailApiContactPersonalInfoPropertySet
{
	public string SpouseName
	{
		get => spouseName;
		set => spouseName = value;
	}

	public string PersonalHomePage
	{
		get => personalHomePage;
		set => personalHomePage = value;
	}

	public DateTime? Birthday
	{
		get => birthday;
		set => birthday = value;
	}

	public DateTime? Anniversary
	{
		get => anniversary;
		set => anniversary = value;
	}

	public MailApiContactGender Gender
	{
		get => gender;
		set => gender = value;
	}

	public string InstantMessagingAddress
	{
		get => instantMessagingAddress;
		set => instantMessagingAddress = value;
	}

	public string Notes
	{
		get => notes;
		set => notes = value;
	}

	/// <summary>
	/// Text fields start empty; the dates and the gender below have their own defaults.
	/// </summary>
	private string spouseName = string.Empty;

	private string personalHomePage = string.Empty;

	/// <summary>
	/// Null means no date was given. Birthday and Anniversary have no default date.
	/// </summary>
	private DateTime? birthday;

	private DateTime? anniversary;

	/// <summary>
	/// Not initialised, so it starts as the enum's zero value until assigned.
	/// </summary>
	private MailApiContactGender gender;

	private string instantMessagingAddress = string.Empty;

	private string notes = string.Empty;
}

/// <summary>
/// Contact photo data.
/// </summary>
public class MailApiContactPhoto
{
	public byte[] Data
	{
		get => data;
		set => data = value;
	}

	public MailApiContactPhotoImageFormat PhotoImageFormat
	{
		get => photoImageFormat;
		set => photoImageFormat = value;
	}

	/// <summary>
	/// Set by the only constructor, which turns null into an empty array. The Data setter, however,
	/// stores null if it is assigned later.
	/// </summary>
	private byte[] data;

	/// <summary>
	/// The only constructor always overwrites this initial value with its format argument, which
	/// itself defaults to Jpeg.
	/// </summary>
	private MailApiContactPhotoImageFormat photoImageFormat = MailApiContactPhotoImageFormat.Jpeg;

	public MailApiContactPhoto(byte[] data, MailApiContactPhotoImageFormat format = MailApiContactPhotoImageFormat.Jpeg)
	{
		Data = data ?? Array.Empty<byte>();
		PhotoImageFormat = format;
	}
}

/// <summary>
/// Miscellaneous user fields.
/// </summary>
public class MailApiContactOtherPropertySet
{
	public string UserField1
	{
		get => userField1;
		set => userField1 = value;
	}

	public string UserField2
	{
		get => userField2;
		set => userField2 = value;
	}

	public string UserField3
	{
		get => userField3;
		set => userField3 = value;
	}

	public string UserField4
	{
		get => userField4;
		set => userField4 = value;
	}

	/// <summary>
	/// All four user fields start as empty strings and carry no fixed meaning within these classes.
	/// </summary>
	private string userField1 = string.Empty;

	private string userField2 = string.Empty;

	private string userField3 = string.Empty;

	private string userField4 = string.Empty;
}
