/*
 * Empty argument type with no members, so its instances carry no data.
 */
namespace BelroNia.Application.Logic;

public class UpdateParameterArgs
{
}
