using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductBuyerAccountRequest
    {
    }

    internal sealed class ProductBuyerAccountCreationResult
    {
    }

    internal sealed class ProductBuyerLicenseRecord
    {
    }

    internal sealed class ProductBuyerLicenseListResult
    {
    }

    internal sealed class ProductBuyerLicenseUpdateRequest
    {
    }

    internal sealed class ProductBuyerLicenseOperationResult
    {
    }

    internal sealed class ProductBuyerDeletionResult
    {
    }

    internal sealed class ProductReleaseSaveResult
    {
    }
}
