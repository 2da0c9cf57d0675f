/*
 * An empty MonoBehaviour that declares no fields or methods.
 */
using UnityEngine;

namespace TordaVik
{
    public class VarcisSoil : MonoBehaviour
    {
    }
}
