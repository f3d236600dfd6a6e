/*
 * Editor model holding the same four identity strings as EsiaUserProfile, without the timestamp.
 */
namespace Allabex.Orchard.Esia.ViewModels;

public class EditEsiaUserProfileViewModel
{
    public string FIO { get; set; }
    public string SNILS { get; set; }
    public string INN { get; set; }
    public string OGRNS { get; set; }
}
