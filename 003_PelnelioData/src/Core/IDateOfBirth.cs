/*
 * Exposes a read-only, nullable birth date; PacienteEntity implements it.
 */
using System;

namespace Pelnelio.Data.Core
{
    public interface IDateOfBirth
    {
        DateTime? FechaNacimiento { get; }
    }
}
