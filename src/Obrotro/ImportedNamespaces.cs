// Namespaces that first-commit files import (using) without using a type from them: the policy and settings layer,
// and a few other areas. The policy accessors themselves live in Obrotro.ICA; these declarations only make the imports resolve.

namespace IcaCdeStressAssembly
{
}

namespace Obrotro.CDMPolicies
{
}

namespace Obrotro.CDMSettings
{
}

namespace Obrotro.Diagnostics.Eum
{
}

namespace Obrotro.Diagnostics.Eum.Enums
{
}

namespace Obrotro.Diagnostics.Eum.Extensions
{
}

namespace Obrotro.DtsAgentLib
{
}

namespace Obrotro.GroupPolicy.Accessors.PolicyAccessors
{
}

namespace Obrotro.ICA.Settings
{
}

namespace Obrotro.IcaPolicies
{
}

namespace Obrotro.ICASettings
{
}

namespace Obrotro.IOSettings
{
}

namespace Obrotro.Logging.Win32
{
}

namespace Obrotro.PicaSessionParameters
{
}

namespace Obrotro.Policies.Ica.CdmSettings
{
}

namespace Obrotro.Policies.Ica.IOSettings
{
}

namespace Obrotro.Portica.Base.Utils
{
}

namespace Obrotro.Portica.Gpalx
{
}

namespace Obrotro.Portica.Keyboard
{
}

namespace Obrotro.Portica.Policies
{
}

namespace Obrotro.Portica.Policy
{
}

namespace Obrotro.Portica.RemoteConsole
{
}

namespace Obrotro.Portica.Settings
{
}

namespace Obrotro.Portica.Vc
{
}

namespace Obrotro.Session
{
}

namespace Obrotro.Utils.Ica.Vc.Printer
{
}

namespace Obrotro.Utils.Ica.Vc.Printer.Authentication.GINA
{
}

namespace Obrotro.Utils.IcaIface
{
}

namespace Obrotro.Utils.IcaIface.CDMPolicies
{
}

namespace Obrotro.Utils.IcaIface.CDMSettings
{
}

namespace Obrotro.Utils.IcaIface.CSSessionParameters
{
}

namespace Obrotro.Utils.IcaIface.GraphicsPolicies
{
}

namespace Obrotro.Utils.IcaIface.IcaCdeStressSettings
{
}

namespace Obrotro.Utils.IcaIface.ICAPolicies
{
}

namespace Obrotro.Utils.IcaIface.IOSettings
{
}

namespace Obrotro.Utils.IcaIface.PicaSessionParameters
{
}

namespace Obrotro.Utils.IcaIface.VCPolicies
{
}

namespace Obrotro.Utils.IcaIface.WDsettings
{
}

namespace Obrotro.Utils.IcaIface.WinstationSettings
{
}

namespace Obrotro.Utils.Win32
{
}

namespace Obrotro.Utils.WTSApi32
{
}

namespace Obrotro.WindowStationSettings
{
}

namespace Obrotro.WinstationSettings
{
}

namespace Security
{
}
