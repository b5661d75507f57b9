// Namespaces of the policy and settings layer that first-commit files import (using) without using a type from them.
// The policy accessors themselves live in Obrotro.ICA; these declarations only make the imports resolve.

namespace Obrotro.CDMPolicies
{
}

namespace Obrotro.CDMSettings
{
}

namespace Obrotro.GroupPolicy.Accessors.PolicyAccessors
{
}

namespace Obrotro.ICA.Settings
{
}

namespace Obrotro.ICASettings
{
}

namespace Obrotro.IOSettings
{
}

namespace Obrotro.IcaPolicies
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

namespace Obrotro.Portica.Policies
{
}

namespace Obrotro.Portica.Policy
{
}

namespace Obrotro.Portica.Settings
{
}

namespace Obrotro.Session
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

namespace Obrotro.Utils.IcaIface.ICAPolicies
{
}

namespace Obrotro.Utils.IcaIface.IOSettings
{
}

namespace Obrotro.Utils.IcaIface.IcaCdeStressSettings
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

namespace Obrotro.WindowStationSettings
{
}

namespace Obrotro.WinstationSettings
{
}
