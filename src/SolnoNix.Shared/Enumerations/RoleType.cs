/*
 * Defines the access roles. Each one carries a lowercase token through StringValueAttribute and a
 * readable label through DisplayAttribute, which EnumExtensions.GetStringValue and GetDisplayName
 * read back.
 */
using SolnoNix.Shared.Helpers;
using System.ComponentModel.DataAnnotations;

namespace SolnoNix.Shared.Enumerations;

/// <summary>
/// No explicit numbers are given, so members are numbered 0 to 11 in declaration order. Inserting
/// or reordering members changes the numeric value of every member after that point.
/// </summary>
public enum RoleType
{
    [StringValue("playlistcontrol"), Display(Name = "Playlist Control")] PlaylistControlAccess,    //Playlist operations
    [StringValue("eventadmin"), Display(Name = "Event Admin")] LegacyEventAdminAccess,
    [StringValue("plcadmin"), Display(Name = "PLC Admin")] PlcAdminAccess,
    [StringValue("recordings"), Display(Name = "Recordings")] RecordingsAccess,  //Recordings
    [StringValue("commadmin"), Display(Name = "Commentator Admin")] CommentatorAdminAccess, // Commentator admin
    [StringValue("superuser"), Display(Name = "Superuser")] SuperUserAccess,
    [StringValue("streamchanges"), Display(Name = "Stream Changes")] StreamChangesAccess,
    [StringValue("crowdbeds"), Display(Name = "Crowd Beds")] CrowdBedsAccess,
    [StringValue("thresholds"), Display(Name = "Monitor Thresholds")] ThresholdsAccess,
    [StringValue("releases"), Display(Name = "Releases")] ReleasesAccess,
    [StringValue("companyview"), Display(Name = "Company View")] CompanyViewAccess,
    [StringValue("thresholdview"), Display(Name = "Monitor Thresholds (view only)")] ThresholdsViewAccess,
}
