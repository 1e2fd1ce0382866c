using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Database
{
    [Collection("Product start")]
    public class PatchStepTests
    {
        public PatchStepTests(ProductStart start) { }

        // The 6.0.0.4 patch step puts the colon after "BooleanTransformer_Type" in the stored attribute rows
        // ("BooleanTransformer_TypeYesNo" is stored again as "BooleanTransformer_Type:YesNo"), in every one of them when
        // there are more than one page of the fetch (1000).
        [Fact]
        public void TheTransformerStepMendsEveryAttributeRowPastTheFirstThousand()
        {
            Assert.Equal(new[] { "BooleanTransformer_Type:YesNo" }, RunTransformerStep(1001));
        }

        private static List<string> RunTransformerStep(int rows)
        {
            var model = "Zalmevan.Tests.Database.PatchedModel" + Guid.NewGuid().ToString("N");
            var firstId = 900000000 + new Random().Next(90000000);
            using (DelegationContext.App)
            {
                try
                {
                    Assert.True(DBService.BulkInsertOrUpdate(Enumerable.Range(firstId, rows).Select(id => new Attributes
                    {
                        attributeId = id, attributeName = "flag" + id, persistentModel = model, clientTransformer = "BooleanTransformer_TypeYesNo"
                    }).ToList()));

                    Assert.True(Essentials_Version_6003_to_6004.UpdateClientTransformerName_Attributes());

                    return DBService.FetchDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", model)).Select(a => a.clientTransformer).Distinct().ToList();
                }
                finally { DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", model)); }
            }
        }
    }
}
