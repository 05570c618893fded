/*
 * Holds the request, storage and view shapes for tickets, their images, comments and feedback,
 * with validation rules given as DataAnnotations attributes whose ErrorMessage values are keys
 * such as "err_rating" rather than text. An incoming ImageModel becomes a StoredImageModel through
 * ToStoredModel, and that becomes a StoredImageModelWithId through WithId, each step building a
 * new object. UserTicketModel translates its Category text into a moniker key through a dictionary
 * shared by all instances and built on first use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace GarbyAndTidy;


public class ServiceAuthModel
{
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
}

public class PersonalDetailsModel
{
    /// <summary>
    /// Needs three to seven digits then one capital letter from A, G, M, L or H: "12345M" passes,
    /// while "12M" and "12345m" fail.
    /// </summary>
    [RegularExpression(@"^([0-9]){3,7}(A|G|M|L|H)$", ErrorMessage = "err_id_card_form")] 
    public string? IdNumber { get; set; }
    [EmailAddress(ErrorMessage = "err_email_form")]
    public string? Email { get; set; }
    [Phone(ErrorMessage = "err_phone_form")]
    public string? Phone { get; set; }
}

public class GpsLocationModel
{
    /// <summary>
    /// Both coordinates report the same key; bounds are inclusive, so 36.1 passes and 36.2 fails,
    /// and an unset value of 0 fails both ranges.
    /// </summary>
    [Range(35.757, 36.1000, ErrorMessage = "err_maltese_islands")]
    public double Latitude { get; set; }
    [Range(14, 14.62, ErrorMessage = "err_maltese_islands")]
    public double Longitude { get; set; }
}

public class ManualLocationModel
{
    [Required(ErrorMessage = "err_locality")]
    public string? Locality { get; set; }
    [Required(ErrorMessage = "err_street")]
    public string? Street { get; set; }
}

public class ImageModel
{
    [Required]
    public string? ImageBody { get; set; }
    /// <summary>
    /// The attribute requires the whole value to match, so "image/png" passes but "image/bmp" or
    /// "IMAGE/PNG" fails.
    /// </summary>
    [Required]
    [RegularExpression(@"image/(jpg|jpeg|png|gif)")]
    public string? ImageMime { get; set; }

    /// <summary>
    /// The given name becomes ImagePath and only the MIME type is carried over; ImageBody is not
    /// copied into the stored model.
    /// </summary>
    public StoredImageModel ToStoredModel(string name) => new StoredImageModel { ImagePath = name, ImageMime = ImageMime! };
}

public class StoredImageModel
{
    [Required]
    public string? ImagePath { get; set; }
    [Required]
    [RegularExpression(@"image/(jpg|jpeg|png|gif)")]
    public string? ImageMime { get; set; }

    /// <summary>
    /// Returns a new derived instance with the same path and MIME plus the id, leaving this
    /// instance unchanged.
    /// </summary>
    public StoredImageModelWithId WithId(string id) => new() { ImagePath = ImagePath!, ImageMime = ImageMime!, Id = id };
}

public class StoredImageModelWithId : StoredImageModel
{
    public string? Id { get; set; }
}

// TicketModel
public class TicketModel
{
    public string? Message { get; set; }
    public string? Category { get; set; }
    [MaxLength(ErrorMessage = "err_image_count")]
    public ImageModel[]? Images { get; set; }
    public PersonalDetailsModel? PersonalDetails { get; set; }
    public ManualLocationModel? ManualLocation { get; set; }
    public GpsLocationModel? GpsLocation { get; set; }
}

public class TicketFeedbackModel
{
    /// <summary>
    /// The default Rating of 0 lies outside 1 to 5, so an omitted rating reports err_rating through
    /// the range check.
    /// </summary>
    [Required(ErrorMessage = "err_rating")]
    [Range(1, 5, ErrorMessage = "err_rating")]
    public int Rating { get; set; }
    public string? Feedback { get; set; }
}

public class IdModel
{
    public string? Id { get; set; }
}

public class TicketCommentCore
{
    public virtual string? TicketId { get; set; }
    public virtual bool IsSystemComment { get; set; }
    public virtual string? Text { get; set; }
    public virtual DateTime UpdateTime { get; set; }
}

public class TicketCommentViewModel: TicketCommentCore
{
    public virtual string? Id { get; set; }
    public virtual StoredImageModel? Image { get; set; }
}

public class TicketCommentModel
{
    public virtual string? Text { get; set; }
    public virtual ImageModel? Image { get; set; }
}

public class UserTicketCore
{
    public virtual string? UserName { get; set; }
    public virtual string? TicketId { get; set; }
    public virtual string? Locality { get; set; }
    public virtual string? Street { get; set; }
    public virtual string? Complaint { get; set; }
    public virtual string? Status { get; set; }
    public virtual bool IsExternal { get; set; }
    public virtual DateTime UpdateTime { get; set; }
    public virtual string? Category { get; set; }
}

public class UserTicketModel : UserTicketCore
{
    /// <summary>
    /// Null until EnsureMap fills it on the first CategoryMoniker read; later reads from any
    /// instance reuse it.
    /// </summary>
    private static Dictionary<string, string>? _catMap = null;

    public virtual string? Id { get; set; }
    public virtual StoredImageModel? BeforeImage { get; set; }
    public virtual StoredImageModel? AfterImage { get; set; }
    public virtual StoredImageModel[]? Images { get; set; }

    /// <summary>
    /// Copies every field except UserName, TicketId and Id, so the target keeps its own
    /// identifiers; the image objects and array are shared by reference, not duplicated.
    /// </summary>
    public void FromModel(UserTicketModel model)
    {
        Locality = model.Locality;
        Street = model.Street;
        Complaint = model.Complaint;
        Status = model.Status;
        IsExternal = model.IsExternal;
        UpdateTime = model.UpdateTime;
        Category = model.Category;
        BeforeImage = model.BeforeImage;
        AfterImage = model.AfterImage;
        Images = model.Images;
    }

    private void EnsureMap()
    {
        if (_catMap == null)
        {
            _catMap = new Dictionary<string, string>();
            _catMap["Beach Cleaning"]                        = "category_bc";
            _catMap["Cleaning of Culverts"]                  = "category_coc";
            _catMap["Cleaning of Public Conveniences"]       = "category_copc";
            _catMap["Dead Animal"]                           = "category_da";
            _catMap["Enforcement"]                           = "category_e";
            _catMap["Emptying of Litter Bins"]               = "category_eolb";
            _catMap["Grass Cutting"]                         = "category_gc";
            _catMap["General Maintenance"]                   = "category_gm";
            _catMap["Illegal Dumping"]                       = "category_id";
            _catMap["Installation of Beach Ladders"]         = "category_iobl";
            // Two category names share one key, so "Littering" and "Litter-picking & Street
            // Sweeping" yield the same moniker.
            _catMap["Litter-picking & Street Sweeping"]      = "category_lass";
            _catMap["Littering"]                             = "category_lass";
            _catMap["Plastering and Painting"]               = "category_pap";
            _catMap["Removal of Algae"]                      = "category_roa";
            _catMap["Repair of Kerbs"]                       = "category_roc";
            _catMap["Removal or Repair of Signage"]          = "category_roros";
            _catMap["Washing of Signage"]                    = "category_wos";
            _catMap["Vandalism"]                             = "category_v";
            _catMap["Other"]                                 = "category_o";
        }
    }

    public string CategoryMoniker
    {
        get
        {
            EnsureMap();
            // The lookup is exact and case-sensitive: "Other" gives "category_o", "other" throws
            // KeyNotFoundException, and a null Category throws ArgumentNullException.
            return _catMap![Category!];
        }
    }
}

public partial class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
{
}
