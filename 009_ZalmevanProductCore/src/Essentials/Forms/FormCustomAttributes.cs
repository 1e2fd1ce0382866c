/*
 * Holds one field per custom form attribute kind, such as text, number, single or multiple choice,
 * switch, image and random password, each stored as its own property.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Forms {
    public class FormCustomAttributes {
        public virtual String TextBox { get; set; }
        
        public virtual int Number { get; set; }
        
        public virtual String SingleChoice { get; set; }
        
        public virtual List<String> MultiChoice { get; set; }
        
        public virtual Boolean Switch { get; set; }
        
        public virtual String Image { get; set; }
        
        public virtual String RandomPassword { get; set; }
    }
}
