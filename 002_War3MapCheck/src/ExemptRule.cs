namespace War3MapCheck
{
    // 豁免档案里的一条规则（Exempt.ParseRule 解析出来）。
    internal class ExemptRule
    {
    }
}
