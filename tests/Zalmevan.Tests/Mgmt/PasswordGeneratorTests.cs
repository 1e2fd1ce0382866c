using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zalmevan.Common.Utils;

namespace Zalmevan.Tests.Mgmt
{
    public class PasswordGeneratorTests
    {
        // A management field's generated password (GeneratorFunctions "PasswordGenerate") of ten digits with the options
        // "exclude duplicates" and "avoid sequential": each one ends, holds ten distinct digits and no run of three.
        [Fact]
        public void DistinctDigitsWithoutRunsAreGenerated()
        {
            object On(bool on) => new Dictionary<string, object> { ["isChecked"] = on };
            var settings = new Dictionary<string, object>
            {
                ["length"] = 10,
                ["defaultOptions"] = new Dictionary<string, object> { ["isNumbers"] = On(true), ["isSymbols"] = On(false), ["isLowercase"] = On(false), ["isUppercase"] = On(false) },
                ["autoGenerateSettings"] = new Dictionary<string, object> { ["isExcludeDuplicates"] = On(true), ["isAvoidSequential"] = On(true), ["isEasyToRead"] = On(false), ["isBeginWith"] = On(false), ["isCustomSymbol"] = On(false) }
            };
            for (var i = 0; i < 30; i++)
            {
                var run = Task.Run(() => DeveloperUtil.RandomPasswordGenerator.GeneratePassword(settings));
                Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the generation never ends");
                var password = run.Result;
                Assert.Equal(10, password.Where(char.IsDigit).Distinct().Count());
                Assert.False(Enumerable.Range(2, 8).Any(k => Math.Abs(password[k] - password[k - 1]) == 1 && password[k] - password[k - 1] == password[k - 1] - password[k - 2]), password);
            }
        }
    }
}
