using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
