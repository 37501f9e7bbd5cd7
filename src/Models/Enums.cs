/*
 * Groups enumerations inside a static class; Role's two members take the default values 0 and 1 in
 * declaration order.
 */
using System.ComponentModel.DataAnnotations;

namespace backstage.Models
{
    /// <summary>
    /// 定義 enum 列舉變數的集合
    /// </summary>
    public static class Enums
    {
        public enum Role
            {
                超級管理員,
                一般管理員
            }


        }
    
}
