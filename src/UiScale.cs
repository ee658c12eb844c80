using UnityEngine;

namespace SYVADEX;
