/*
 * Declares the three PjeMapeamentoTipo values, numbered implicitly from 0.
 */
using System.Text.Json;

namespace SolvaLio.Services
{
    public enum PjeMapeamentoTipo
    {
        Pendentes,
        TodosPca,
        IndexarPastas
    }
}
