using System.Runtime.CompilerServices;
using UnityEngine;
