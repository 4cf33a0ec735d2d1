/*
 * Adds nothing to its generic base, so any conversion comes entirely from BaseConverter.
 */
using System.Windows;

namespace CodeTrack.Converters {
    public class AddressToCallConverter : BaseConverter<AddressToCallConverter> {
    }
}
